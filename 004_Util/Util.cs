using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace MineRex
{
  /// <summary>MineRex.Util: the maker's static helpers. This part holds the
  /// members the business layer uses without a screen; Util.Wpf.cs holds the UI ones. No WPF type appears in a field or
  /// in the static initializer, so the business layer loads without WPF.</summary>
  public static partial class Util
  {
    #region Application

    /// <summary>
    /// Typed object so that HasApp reads it without loading the type of App.
    /// </summary>
    static object m_App;

    /// <summary>The application object; null when the code runs without one (tests, services).</summary>
    public static MyApplication App
    {
      get { return (MyApplication)m_App; }
      internal set { m_App = value; }
    }

    /// <summary>True when an application object exists (read without loading WPF).</summary>
    internal static bool HasApp
    {
      get { return m_App != null; }
    }

    #endregion

    #region Serialization

    public static byte[] SerializeObject<T>(T obj)
    {
      // Null serializes to null, and null or no bytes deserialize to default(T), so DeepCopy(null)
      // gives null.
      if (obj == null)
        return null;
      using (MemoryStream ms = new MemoryStream())
      {
        new BinaryFormatter().Serialize(ms, obj);
        return ms.ToArray();
      }
    }

    public static T DesserializeObject<T>(byte[] data)
    {
      if (data == null || data.Length == 0)
        return default(T);
      using (MemoryStream ms = new MemoryStream(data))
        return (T)new BinaryFormatter().Deserialize(ms);
    }

    public static T DesserializeObject<T>(IDataReader reader, int ordinal)
    {
      return DesserializeObject<T>(GetLongBinaryValue(reader, ordinal));
    }

    public static T DeepCopy<T>(T obj)
    {
      return DesserializeObject<T>(SerializeObject(obj));
    }

    /// <summary>Reads a whole binary column (OLE Object, BLOB, bytea); null for DBNull.</summary>
    public static byte[] GetLongBinaryValue(this IDataReader reader, long ordinal)
    {
      int i = (int)ordinal;
      if (reader.IsDBNull(i))
        return null;
      // GetBytes with a null buffer returns the column's length. A reader may return fewer bytes
      // than asked, so the loop continues until all bytes are read or a call returns 0.
      byte[] data = new byte[reader.GetBytes(i, 0, null, 0, 0)];
      long pos = 0, read;
      while (pos < data.Length && (read = reader.GetBytes(i, pos, data, (int)pos, data.Length - (int)pos)) > 0)
        pos += read;
      return data;
    }

    public static byte[] StringToByteArray2(string s)
    {
      // UTF-16 uses two bytes per character, so "AB" gives 4 bytes. DesserializeObject2 reverses
      // this.
      return s == null ? null : Encoding.Unicode.GetBytes(s);
    }

    public static string DesserializeObject2(byte[] data)
    {
      return data == null ? null : Encoding.Unicode.GetString(data);
    }

    #endregion

    #region Encrypted files

    public static readonly byte[] fileKey = SHA256.HashData(Encoding.UTF8.GetBytes("MineRex.fileKey"));
    public static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("MineRex.IV"));

    /// <summary>
    /// The key must be 16, 24 or 32 bytes and iv must be 16. fileKey (SHA-256) is 32 bytes and IV
    /// (MD5) is 16. Padding is PKCS7, so a wrong key usually throws CryptographicException.
    /// </summary>
    public static byte[] DecryptFileBytes(byte[] data, byte[] key, byte[] iv)
    {
      using (Aes aes = Aes.Create())
      {
        aes.Key = key;
        return aes.DecryptCbc(data, iv);
      }
    }

    public static byte[] DecryptBytes(byte[] data, byte[] key = null)
    {
      return DecryptFileBytes(data, key ?? fileKey, IV);
    }

    #endregion

    #region Strings and types

    public static bool IsNullOrBlank(this string s)
    {
      return string.IsNullOrWhiteSpace(s);
    }

    /// <summary>A hash of the text that is the same in every run (string.GetHashCode changes from one process to the next),
    /// for the passwords the data layers store (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string s)
    {
      // 32-bit FNV-1a. The multiply relies on unchecked wrap-around modulo 2^32. Example: "a"
      // gives 0xE40C292C, returned as -468965076. s must not be null.
      uint hash = 2166136261;
      foreach (char c in s)
        hash = (hash ^ c) * 16777619;
      return (int)hash;
    }

    /// <summary>The object cast to T, written as a call in a chain.</summary>
    public static T As<T>(this object obj)
    {
      return (T)obj;
    }

    public static string TrimTxt(string s)
    {
      return s == null ? null : s.Trim();
    }

    /// <summary>True when child derives from or implements parent; parent may be an open generic type.</summary>
    public static bool InheritsOrImplements(Type child, Type parent)
    {
      if (child == null || parent == null)
        return false;
      // This catches closed types. An open definition such as List<> is assignable from nothing,
      // so bases are then compared by their generic definitions. List<int> matches List<> this
      // way, and matches IList<> through its interfaces.
      if (parent.IsAssignableFrom(child))
        return true;
      Func<Type, bool> matches = t => t == parent || (t.IsGenericType && t.GetGenericTypeDefinition() == parent);
      for (Type t = child; t != null; t = t.BaseType)
        if (matches(t))
          return true;
      return parent.IsInterface && child.GetInterfaces().Any(matches);
    }

    public static string GetEnumDescription(Type enumType, int value)
    {
      string name = Enum.GetName(enumType, value);
      // A value with no member of its own, including a combination of flags, gives null.
      if (name == null)
        return null;
      DescriptionAttribute d = enumType.GetField(name).GetCustomAttribute<DescriptionAttribute>();
      return d == null ? name : d.Description;
    }

    public static bool IsNumericType(Type t)
    {
      // Nullable types are unwrapped, and an enum reports its underlying type, so int? and enums
      // count as numeric; char and bool do not.
      switch (Type.GetTypeCode(Nullable.GetUnderlyingType(t) ?? t))
      {
        case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
        case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
        case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
          return true;
      }
      return false;
    }

    #endregion

    #region Files and databases

    /// <summary>The bytes of a file; maxSize > 0 refuses larger files.</summary>
    public static byte[] GetFileBytes(string path, int maxSize = 0)
    {
      // The whole file is read before its size is checked. A maxSize of 0 or below sets no limit.
      byte[] data = File.ReadAllBytes(path);
      if (maxSize > 0 && data.Length > maxSize)
        throw new InfoException("O arquivo '" + path + "' excede o tamanho máximo de " + maxSize + " bytes.");
      return data;
    }

    /// <summary>Adds a column to a table of an Access file (what DAO's CreateField did).</summary>
    public static void CreateDaoField(string dbPath, string password, string table, string field, dao.DataTypeEnum type, int size, bool required, string defaultValue)
    {
      string sqlType;
      // Only YESNO is supported; other types throw before the file is opened.
      switch (type)
      {
        case dao.DataTypeEnum.dbBoolean: sqlType = "YESNO"; break;
        default: throw new NotSupportedException(type.ToString());
      }
      string provider = Path.GetExtension(dbPath).Equals(".accdb", StringComparison.OrdinalIgnoreCase) ? "Microsoft.ACE.OLEDB.12.0" : "Microsoft.Jet.OLEDB.4.0";
      using (OleDbConnection cn = new OleDbConnection("Provider=" + provider + ";Data Source=" + dbPath + ";Jet OLEDB:Database Password=" + password))
      {
        cn.Open();
        // defaultValue is written into the SQL as given, so it must be Access SQL text, such as
        // "0".
        string sql = "ALTER TABLE [" + table + "] ADD COLUMN [" + field + "] " + sqlType + (required ? " NOT NULL" : "") +
          (defaultValue == null ? "" : " DEFAULT " + defaultValue);
        new OleDbCommand(sql, cn).ExecuteNonQuery();
      }
    }

    #endregion
  }
}
