/*
 * Registered with SQLite as a one-argument scalar function; a strict decoder throws on bytes that
 * are not valid, and that exception is turned into false.
 */
using System;
using System.Data.SQLite;
using System.Text;

namespace FTM.Data.DB.SQLite
{
    /// <summary>
    /// Whether a blob decodes as UTF-8 without error; NULL for NULL.
    /// </summary>
    [SQLiteFunction(Name = "IsByteSequenceValidForUTF8Decoding", FuncType = FunctionType.Scalar, Arguments = 1)]
    public class IsByteSequenceValidForUTF8Decoding : SQLiteFunction
    {
        /// <summary>
        /// No BOM on output, and it throws on invalid bytes instead of substituting U+FFFD, which
        /// is what makes the test possible.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public override object Invoke(object[] args)
        {
            // Any argument that is not a blob, so text and numbers as well as NULL, returns NULL.
            if (!(args[0] is byte[] bytes))
            {
                return null;
            }
            try
            {
                StrictUtf8.GetString(bytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }
}
