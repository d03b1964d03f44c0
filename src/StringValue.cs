/*
 * Wraps a byte span as a string that may be null. A default instance has no value and yields null,
 * while any constructed one, including Empty, decodes its bytes through Utils.GetString.
 */
using System;

namespace RALSANIX.ASTS.Client
{
    public readonly ref struct StringValue
    {
        private readonly Span<byte> bytes;
        private readonly bool hasValue;

        public static StringValue Empty => new StringValue(Span<byte>.Empty);

        public bool IsNull => !hasValue;

        internal StringValue(in Span<byte> bytes)
        {
            // Set even for an empty span, which is what separates Empty from a default instance.
            hasValue = true;
            this.bytes = bytes;
        }

        public string Get()
        {
            if (IsNull)
            {
                return null;
            }
            return Utils.GetString(bytes);
        }

        /// <summary>
        /// Copies the value's string (null for a default instance) into target.
        /// </summary>
        public void Update(ref string target)
        {
            target = Get();
        }
    }
}
