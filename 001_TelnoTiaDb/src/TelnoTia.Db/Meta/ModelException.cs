/*
 * Exception for errors tied to a Meta Model. It stores the model and passes the model's Session up
 * to DbException. The model must not be null, because its Session is read in the base constructor
 * call.
 */
using System;

namespace TelnoTia.Db.Meta
{
    public class ModelException : DbException
    {
        public TelnoTia.Db.Meta.Model Model { get; private set; }

        public ModelException(TelnoTia.Db.Meta.Model model, string message)
            : base(model.Session, message)
        {
            Model = model;
        }

        protected ModelException(TelnoTia.Db.Meta.Model model, string message, Exception innerException)
            : base(model.Session, message, innerException)
        {
            Model = model;
        }
    }
}
