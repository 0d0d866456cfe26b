using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NimbusCommon
{
    /// <summary>
    /// Marshals an [In, Out] string[] as an array of ANSI (UTF-8 under Mono) char* buffers, one per
    /// element and as long as it, and copies what the native side wrote back into the array. Mono
    /// does not copy LPStr array elements back, which the native calls that fill string arrays rely on.
    /// </summary>
    public class StringArrayMarshaler : ICustomMarshaler
    {
        private static readonly StringArrayMarshaler instance = new StringArrayMarshaler();

        [ThreadStatic]
        private static Dictionary<IntPtr, string[]> live;

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managed)
        {
            string[] arr = (string[])managed;
            if (arr == null)
                return IntPtr.Zero;
            IntPtr native = Marshal.AllocHGlobal(IntPtr.Size * arr.Length);
            for (int i = 0; i < arr.Length; i++)
                Marshal.WriteIntPtr(native, i * IntPtr.Size, Marshal.StringToHGlobalAnsi(arr[i]));
            if (live == null)
                live = new Dictionary<IntPtr, string[]>();
            live[native] = arr;
            return native;
        }

        public object MarshalNativeToManaged(IntPtr native)
        {
            string[] arr;
            live.TryGetValue(native, out arr);
            return arr;
        }

        public void CleanUpNativeData(IntPtr native)
        {
            string[] arr;
            if (native == IntPtr.Zero || !live.TryGetValue(native, out arr))
                return;
            live.Remove(native);
            for (int i = 0; i < arr.Length; i++)
            {
                IntPtr element = Marshal.ReadIntPtr(native, i * IntPtr.Size);
                if (element == IntPtr.Zero)
                    continue;
                arr[i] = Marshal.PtrToStringAnsi(element);
                Marshal.FreeHGlobal(element);
            }
            Marshal.FreeHGlobal(native);
        }

        public void CleanUpManagedData(object managed)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
