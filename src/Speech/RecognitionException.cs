/*
 * Exception thrown when the recognition engine cannot be created or fails on the samples, with the
 * usual constructors and serialization support.
 */
using System;
using System.Runtime.Serialization;
using System.Security;

namespace Speech
{
    [Serializable()]
    public class RecognitionException : Exception
    {
        private string logfile;

        /// <summary>
        /// Every constructor here sets the backing field to null, so this returns null.
        /// </summary>
        public string Logfile
        {
            get { return logfile; }
        }

        protected RecognitionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            logfile = null;
        }

        public RecognitionException(string message, Exception innerException)
            : base(message, innerException)
        {
            logfile = null;
        }
        public RecognitionException(string message)
            : base(message)
        {
            logfile = null;
        }
        public RecognitionException()
        {
            logfile = null;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the base data is written, so logfile is not carried through serialization.
            base.GetObjectData(info, context);
        }
    }
}
