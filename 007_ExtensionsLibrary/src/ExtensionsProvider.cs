using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ExtensionsLibrary
{
    public static class ExtensionsProvider
    {
        /// <summary>
        /// The [Description] text of the enum member, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();
            return value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }

        /// <summary>
        /// Marshals the first bytes of the sequence into a struct; missing bytes read as zero.
        /// </summary>
        public static T ToStructure<T>(this IEnumerable<byte> bytes) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf<T>()];
            bytes.Take(buffer.Length).ToArray().CopyTo(buffer, 0);
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        public static byte[] ToBytes<T>(this T structure) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf<T>()];
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
                return buffer;
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// ASCII text up to the first NUL byte, or the whole array when there is none.
        /// </summary>
        public static string ToNullTerminatedString(this byte[] bytes)
        {
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, length < 0 ? bytes.Length : length);
        }
    }
}
