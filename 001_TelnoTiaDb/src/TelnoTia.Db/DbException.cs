/*
 * Defines the exception family for session-level database errors. The base type can carry the
 * DbSession that was in use. Three subclasses cover an already open transaction, an already opened
 * session and an operation that needs an open session. Each subclass has a session-only
 * constructor with a fixed default message and overloads that add a custom message and an inner
 * exception. Each also has the standard parameterless, message-only and serialization
 * constructors, which leave Session null.
 */
using System;
using System.Runtime.Serialization;

namespace TelnoTia.Db
{
    public class DbException : Exception
    {
        /// <summary>
        /// Null whenever a constructor without a session argument was used, so handlers must check
        /// it before use.
        /// </summary>
        public DbSession Session { get; private set; }

        public DbException(DbSession session, string message)
            : base(message)
        {
            Session = session;
        }

        /// <summary>
        /// Protected, so only subclasses can attach both a session and an inner exception; each
        /// subclass exposes this through its public three-argument constructor.
        /// </summary>
        protected DbException(DbSession session, string message, Exception innerException)
            : base(message, innerException)
        {
            Session = session;
        }

        public DbException()
            : base() { }

        public DbException(string message)
            : base(message) { }

        public DbException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Session is not set here, so an instance rebuilt through this serialization constructor
        /// has a null Session.
        /// </summary>
        public DbException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    public class DbActiveTransactionException : DbException
    {
        /// <summary>
        /// The message is fixed, so callers pass only the session; the overload below lets them
        /// replace the text.
        /// </summary>
        public DbActiveTransactionException(DbSession session)
            : base(session, "Уже есть открытая транзакция")
        {
        }

        public DbActiveTransactionException(DbSession session, string message)
            : base(session, message)
        {
        }

        public DbActiveTransactionException(DbSession session, string message, Exception innerException)
            : base(session, message, innerException)
        {
        }

        public DbActiveTransactionException()
            : base()
        {
        }

        public DbActiveTransactionException(string message)
            : base(message)
        {
        }

        public DbActiveTransactionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DbActiveTransactionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    public class DbSessionOpenedException : DbException
    {
        /// <summary>
        /// Same pattern as the transaction exception: the session-only constructor supplies its own
        /// fixed message.
        /// </summary>
        public DbSessionOpenedException(DbSession session)
            : base(session, "Сессия уже открыта")
        {
        }

        public DbSessionOpenedException(DbSession session, string message)
            : base(session, message)
        {
        }

        public DbSessionOpenedException(DbSession session, string message, Exception innerException)
            : base(session, message, innerException)
        {
        }

        public DbSessionOpenedException()
            : base()
        {
        }

        public DbSessionOpenedException(string message)
            : base(message)
        {
        }

        public DbSessionOpenedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DbSessionOpenedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    public class DbSessionClosedException : DbException
    {
        /// <summary>
        /// Session-only constructor with a fixed message, for an operation attempted while the
        /// session is not open.
        /// </summary>
        public DbSessionClosedException(DbSession session)
            : base(session, "Эта операция требует открытой сессии")
        {
        }

        public DbSessionClosedException(DbSession session, string message)
            : base(session, message)
        {
        }

        public DbSessionClosedException(DbSession session, string message, Exception innerException)
            : base(session, message, innerException)
        {
        }

        public DbSessionClosedException()
            : base()
        {
        }

        public DbSessionClosedException(string message)
            : base(message)
        {
        }

        public DbSessionClosedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DbSessionClosedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
