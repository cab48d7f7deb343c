// Stand-in for the FMOD low-level C# API (namespace FMOD: RESULT, GUID, VECTOR, ATTRIBUTES_3D, StringWrapper): plain, no sound.
using System;

namespace FMOD
{
    /// <summary>
    /// Holds only seven codes, numbered 0 to 6 in this order. FMOD's RESULT has many more, and most
    /// of these names have other numbers there, so a code cast to int differs.
    /// </summary>
    public enum RESULT
    {
        OK,
        ERR_BADCOMMAND,
        ERR_EVENT_ALREADY_LOADED,
        ERR_EVENT_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_NOTREADY,
    }

    public partial struct GUID : IEquatable<GUID>
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;

        public GUID(Guid guid)
        {
            byte[] bytes = guid.ToByteArray();
            Data1 = BitConverter.ToInt32(bytes, 0);
            Data2 = BitConverter.ToInt32(bytes, 4);
            Data3 = BitConverter.ToInt32(bytes, 8);
            Data4 = BitConverter.ToInt32(bytes, 12);
        }

        public bool IsNull
        {
            get { return Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0; }
        }

        public static GUID Parse(string s)
        {
            return new GUID(new Guid(s));
        }

        public Guid ToSystemGuid()
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(Data1).CopyTo(bytes, 0);
            BitConverter.GetBytes(Data2).CopyTo(bytes, 4);
            BitConverter.GetBytes(Data3).CopyTo(bytes, 8);
            BitConverter.GetBytes(Data4).CopyTo(bytes, 12);
            return new Guid(bytes);
        }

        public static implicit operator Guid(GUID guid)
        {
            return guid.ToSystemGuid();
        }

        public static implicit operator GUID(Guid guid)
        {
            return new GUID(guid);
        }

        public bool Equals(GUID other)
        {
            return Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        }

        public override bool Equals(object obj)
        {
            return obj is GUID other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Data1, Data2, Data3, Data4);
        }

        public static bool operator ==(GUID a, GUID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(GUID a, GUID b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return ToSystemGuid().ToString("B");
        }
    }

    public partial struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public partial struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>
    /// A native UTF-8 string in the real API; here it holds a managed string.
    /// </summary>
    public partial struct StringWrapper
    {
        private IntPtr nativeUtf8Ptr;

        public static implicit operator string(StringWrapper fstring)
        {
            if (fstring.nativeUtf8Ptr == IntPtr.Zero)
            {
                return "";
            }
            return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(fstring.nativeUtf8Ptr);
        }
    }
}
