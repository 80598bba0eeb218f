using System;
using System.Runtime.Serialization;
using VirtualInfrastructure.Localization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>
    /// Internal exception error.
    /// </summary>
    [Serializable]
    public class InternalError : VIException
    {
        #region Fields

        /// <see cref="InternalError.Title"/>
        private static readonly string TITLE = Strings.Exceptions_InternalError_Title;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalError"/> class.
        /// </summary>
        protected InternalError() : base() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalError"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the error.</param>
        public InternalError(string msg) : base(msg) {}


        /// <summary>
        /// Initializes a new instance of the <see cref="InternalError"/> class.
        /// </summary>
        /// <param name="msg">The message that describes the error.</param>
        /// <param name="exp">The <see cref="Exception"/> instance that caused the
        /// current exception.</param>
        public InternalError(string msg, Exception exp) : base(msg, exp) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalError"/> class.
        /// </summary>
        /// <param name="exp">The exception to encase.</param>
        public InternalError(Exception exp) : base(exp.Message, exp) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="InternalError"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data
        /// about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information
        /// about the source or destination.</param>
        protected InternalError(SerializationInfo info, StreamingContext context) : base(info, context) {}

        #endregion

        #region Properties

        /// <summary>
        /// Gets the title of this exception.
        /// </summary>
        public override string Title
        {
            // TITLE is read from the localized strings once, when the type is first initialized. A
            // later change of UI culture does not alter the title.
            get { return TITLE; }
        }
        #endregion
    }
}
