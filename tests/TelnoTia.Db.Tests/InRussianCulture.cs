using System;
using System.Globalization;
using System.Threading;

namespace TelnoTia.Db.Tests
{
    /// <summary>A base of test classes whose tests run in the ru-RU thread culture: set as each test's class is made,
    /// the former culture put back when it is disposed</summary>
    public abstract class InRussianCulture : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so this holds the culture that
        /// was in force before ru-RU is set.
        /// </summary>
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        protected InRussianCulture()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
