namespace TelnoTia.Db.Meta
{
    /// <summary>
    /// Пара "значение - отображаемое имя" для именованных списков (как анонимные { Kind, Name } у колонок)
    /// </summary>
    public class KindName<TKind, TName>
    {
        /// <summary>
        /// Values are fixed at construction; the setters are private.
        /// </summary>
        public KindName(TKind kind, TName name)
        {
            Kind = kind;
            Name = name;
        }

        public TKind Kind { get; private set; }

        public TName Name { get; private set; }
    }
}
