using System;
using System.Reflection;
using System.Runtime.Serialization;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Base class for all Virtual Infrastructure related errors. All specific
    /// errors derive from this class.
    /// </summary>
    [Serializable]
    public abstract class VIException : Exception
    {
        #region Properties

        /// <summary>
        /// Gets the title of this exception.
        /// </summary>
        public abstract string Title
        {
            // Each concrete error supplies its own title, which is shown alongside the message.
            get;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="VIException"/> class.
        /// </summary>
        protected VIException() : base() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="VIException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the error.</param>
        public VIException(string msg) : base(msg) {}


        /// <summary>
        /// Initializes a new instance of the <see cref="VIException"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the error.</param>
        /// <param name="exp">The <see cref="Exception"/> instance that caused the
        /// current exception.</param>
        public VIException(string msg, Exception exp) : base(msg, exp) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="VIException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data
        /// about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information
        /// about the source or destination.</param>
        protected VIException(SerializationInfo info, StreamingContext context) : base(info,context) {}

        #endregion

        #region Mehtods

        /// <summary>
        /// Packages a specified exception with an internal exception.
        /// </summary>
        /// <param name="ex">The exception to package.</param>
        /// <returns>The encased exception.</returns>
        public static Exception Encase(Exception ex) {
            // Reflection on constructors is used here to determine how to package
            // the specified exception.

            // The following code will attempt to encase the exception of specified
            // type using two constructor formats internally. The first is a type that
            // takes a single Exception argument, the second is a type that takes a
            // message followed by an exception.
            Exception encasedException = null;
            // A null input skips both constructor lookups and goes straight to the fallback below.
            if (ex != null) {

                // We need the type of
                // the original exception.
                Type exceptType = ex.GetType();

                // The single-Exception constructor is tried first. Where both forms exist, this
                // one wins, and the new instance builds its message however that type's
                // constructor chooses.
                ConstructorInfo exceptCtor = exceptType.GetConstructor(new Type[] {typeof(Exception)});
                if (exceptCtor != null) {
                    // The "as" cast leaves encasedException null if the invoked constructor
                    // returns something that is not an Exception, which sends control to the
                    // fallback.
                    encasedException = exceptCtor.Invoke(new object[] {ex}) as Exception;
                }
                else {
                    // This is the second choice: (message, inner). It reuses the original message
                    // so the wrapper reads the same as the error it wraps.
                    exceptCtor = exceptType.GetConstructor(new Type[] {typeof (string), typeof (Exception)});
                    if (exceptCtor != null) {
                        // The result is a new instance of the same runtime type as ex, with ex as
                        // its InnerException. Callers can still catch it by its original type.
                        encasedException = exceptCtor.Invoke(
                            new object[] {ex.Message, ex}) as Exception;
                    }
                }
            }

            // Catch all: fall back to an internal error.
            if (encasedException == null) {
                encasedException = new InternalError(ex != null ? ex.Message : null, ex);
            }

            // The result is never ex itself. It is always a fresh wrapper whose inner exception is
            // ex.
            return encasedException;
        }

        #endregion
    }
}
