/*
 * Presents a single database connection string through the registry-style settings interfaces.
 * GetString and SetString accept only the name "ConnectionString", compared case-insensitively,
 * and read or replace the stored string. Every other getter and setter, and CreateKey, throws
 * NotImplementedException, while Keys always reports no keys. GetString raises
 * ArgumentOutOfRangeException for any other name and never returns its defaultValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace Obrotro.Fma.Sdk.ServiceCommon
{
  using Obrotro.Fma.Sdk.Registry;

  public sealed class VirtualSiteDBConnectionSettings : IVirtualSiteDBConnectionSettings, IRegistrySettings
  {
    private const string ConnectionStringKey = "ConnectionString";

    /// <summary>
    /// The string is stored exactly as given to the constructor or SetString; if it is null,
    /// GetString returns null.
    /// </summary>
    private string _connectionString = null;

    public VirtualSiteDBConnectionSettings(string inConnectionString)
    {
      _connectionString = inConnectionString;
    }

    /// <summary>
    /// The call always throws, so minValue and maxValue are never checked.
    /// </summary>
    public int GetInt(string name, int defaultValue, int? minValue, int? maxValue)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.GetInt({0},{1}) is not implemented", name, defaultValue));
    }

    public long GetLong(string name, long defaultValue, long? minValue, long? maxValue)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.GetLong({0},{1}) is not implemented", name, defaultValue));
    }

    public bool GetBool(string name, bool defaultValue)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.GetBool({0},{1}) is not implemented", name, defaultValue));
    }

    public string GetString(string name, string defaultValue)
    {
      // This is an ordinal, case-insensitive match, so "connectionstring" also matches. Because
      // Equals is called on name, a null name throws NullReferenceException.
      if (name.Equals(ConnectionStringKey, StringComparison.OrdinalIgnoreCase))
      {
        return _connectionString;
      }

      // An unknown name is an error rather than a fallback, so defaultValue only appears in the
      // exception message.
      throw new ArgumentOutOfRangeException(string.Format(CultureInfo.InvariantCulture,
          "VirtualSiteDBConnectionSettings.GetString({0},{1}) only supports {2}).", name, defaultValue, ConnectionStringKey));
    }

    public byte[] GetBinary(string name, byte[] defaultValue)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.GetBinary({0},{1}) is not implemented", name, defaultValue));
    }

    public T GetValue<T>(string caller, string name, T defaultValue)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.GetValue<T>({0},{1},{2}) is not implemented", caller, name, defaultValue));
    }

    public void SetInt(string name, object value)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetInt({0},{1}) is not implemented", name, value));
    }

    public void SetLong(string name, object value)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetLong({0},{1}) is not implemented", name, value));
    }

    public void SetBool(string name, object value)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetBool({0},{1}) is not implemented", name, value));
    }

    public void SetString(string name, object value)
    {
      // Unlike GetString, this uses an invariant-culture, case-insensitive comparer, so a null
      // name fails to match and reaches the NotImplementedException branch instead of throwing
      // NullReferenceException.
      if (StringComparer.InvariantCultureIgnoreCase.Equals(ConnectionStringKey, name))
      {
        // Any object is stored in its ToString form, and a null value throws
        // NullReferenceException here.
        _connectionString = value.ToString();
      }
      else
      {
        throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetString({0},{1}) is not implemented", name, value));
      }

    }

    public void SetBinary(string name, byte[] value)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetBinary({0}, {1}) is not implemented", name, value));
    }

    public void SetValue(string caller, string name, object value, RegistryValueKind kind)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.SetValue({0},{1},{2},{3}) is not implemented", caller, name, value, kind));
    }

    public IEnumerable<string> Keys
    {
      // Each call returns a new empty list, so enumerating keys never yields the connection
      // string.
      get { return new List<string>(); }
    }

    public void CreateKey(string name)
    {
      throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "VirtualSiteDBConnectionSettings.CreateKey({0}) is not implemented", name));
    }
  }
}
