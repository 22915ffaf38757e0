/*
 * Holds PostgreSQL connection settings (server, database, user, password) with defaults, builds a
 * key=value connection string from them, and separately derives a versioned application name from
 * the executing assembly.
 */
using System;
using System.Runtime.CompilerServices;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMemberInSuper.Global
// ReSharper disable UnusedMethodReturnValue.Global

using System.Reflection;

namespace DB_SQL
{
  [Serializable]
  public class PG_ConnectString : ICloneable
  {
    public PG_ConnectString()
    {
    }
    /// <summary>
    /// Fills fields by position (server, database, user, password); a shorter array leaves later
    /// fields at their defaults and extra entries are ignored.
    /// </summary>
    public PG_ConnectString(string[] str)
    {
      if (str.Length != 0)
        _server = str[0];
      if (str.Length > 1)
        _base = str[1];
      if (str.Length > 2)
        _user = str[2];
      if (str.Length > 3)
        _pwd = str[3];
    }
    public PG_ConnectString(string str1, string str2, string str3, string str4)
    {
      _server = str1;
      _base = str2;
      _user = str3;
      _pwd = str4;
    }

    public string _app = "WLine19"; 
    public string _server = "127.0.0.1";
    public string _base = "dvbase_test";
    public string _user = "postgres";
    public string _pwd = "postgres";

    public string GetConnectionString()
    {
      return GetConnectionString(30);
    }

    public static string _APP = "WLine19";

    public static string GetConnectionApp()
    {
      var v = Assembly.GetExecutingAssembly().GetName().Version;
      if (v == null)
        v = new Version();

      return string.Format("{0}_V{1}.{2}_Rev{3}", _APP, 1, v.Minor, v.Revision);
    }


    public string GetConnectionString(int timeout)
    {
      return string.Format("Host={0};Username={2};Password={3};Database={1};", _server, _base, _user, _pwd);
    }


    public object Clone()
    {
      // Shallow copy; all fields are strings, so reassigning a field on the clone leaves the
      // original unchanged.
      return MemberwiseClone();
    }
  }
}
