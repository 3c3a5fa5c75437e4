using System;

namespace Decryption
{
    /// <summary>
    /// Stand-in: the product's hidden type references are not decoded here, so every token gives
    /// the handle of this type (see the README for what follows from that).
    /// </summary>
    internal static class TypeHandles
    {
        internal static RuntimeTypeHandle e53w34m968awCm9P85taUZe(int token)
        {
            return typeof(TypeHandles).TypeHandle;
        }
    }
}
