using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// <see cref="Exception"/> that is thrown if a lube unit could not be synchronized because it is incompatible,
    /// typically caused by a change to the abas PIS.
    /// </summary>
    [Serializable]
    public class IncompatibleLubricatorException : SynchronizationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IncompatibleLubricatorException"/> class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="reason">
        /// The reason.
        /// </param>
        public IncompatibleLubricatorException(string message, IncompatibliltyReason reason) : base(message)
        {
            Reason = reason;
        }

        /// <summary>
        /// Gets the reason this exception occured.
        /// </summary>
        public IncompatibliltyReason Reason { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IncompatibleLubricatorException"/> class.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        protected IncompatibleLubricatorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads the reason as an int under the property's name, the same key and type that
            // GetObjectData writes.
            Reason = (IncompatibliltyReason) info.GetInt32(nameof(Reason));
        }

        /// <inheritdoc />
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first so the base deserialization constructor can restore
            // the message and other standard fields.
            base.GetObjectData(info, context);
            // Stored as an int so it reads back through GetInt32 and the enum cast in the
            // deserialization constructor.
            info.AddValue(nameof(Reason), (int) Reason);
        }
    }
}
