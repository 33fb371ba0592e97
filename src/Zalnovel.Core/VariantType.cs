namespace Zalnovel.Core
{
    // те же теги, что пишет ByteCode.AppendVariant
    public enum VariantType : byte
    {
        /// <summary>
        /// The underlying type is byte, so tags must stay within 0-255.
        /// </summary>
        NULL = 0,
        BOOLEAN_TRUE = 6,
        BOOLEAN_FALSE = 7
    }
}
