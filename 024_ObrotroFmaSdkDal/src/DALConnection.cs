/*
 * Holds the provider factory, connection string, retry settings and connectivity-loss settings for
 * one database. Any null setting is replaced by a class default. Both public constructors funnel
 * into a private one that validates the provider and the connection string. Only the nine-argument
 * constructor assigns the three connectivity-loss timings. ToString formats every setting and
 * passes the connection string through SqlUtils.ConnectionStringForTracing first.
 */
using System;
using System.Globalization;
using System.Data.Common;

using Obrotro.Fma.Sdk.Utilities;

namespace Obrotro.Fma.Sdk.Dal {

  /// <summary>
  /// Describes parameters for connecting to a SQL server database.
  /// </summary>
  public sealed class DALConnection {
    public DbProviderFactory Provider { get; }
    public string ConnectionString { get; internal set; }
    public string Name { get; set; }

    /// <summary>
    /// Retry count and interval bounds in milliseconds. Passing null for all three gives 5 retries
    /// with intervals between 500 and 1000 ms.
    /// </summary>
    public int MaxRetries { get; }
    public int MinRetryIntervalMs { get; }
    public int MaxRetryIntervalMs { get; }

    const int DefaultMaxRetries = 5;
    const int DefaultMinRetryIntervalMs = 500;
    const int DefaultMaxRetryIntervalMs = 1000;

    public bool WithstandConnectivityLoss { get; }
    /// <summary>
    /// These three stay 0 when the five-argument constructor is used, because only the
    /// nine-argument one assigns them or their defaults.
    /// </summary>
    public int MaxConnectivityLossSecs { get; }
    public int ConnectivityRetryDelaySecs { get; }
    public int ReaperDeferralPeriodSecs { get; }

    const int DefaultMaxConnectivityLossSecs = 5 * 60; // 5 mins
    const int DefaultConnectivityRetryDelaySecs = 10;
    const int DefaultReaperDeferralPeriodSecs = 45;

    public bool AllowSqlAuthentication { get; set; }

    public DALConnection(
        DbProviderFactory provider,
        string connectionString,
        int? maxRetries,
        int? minRetryIntervalMs,
        int? maxRetryIntervalMs)
        : this(provider, connectionString, maxRetries, minRetryIntervalMs, maxRetryIntervalMs, false) {
    }

    public DALConnection(
        DbProviderFactory provider,
        string connectionString,
        int? maxRetries,
        int? minRetryIntervalMs,
        int? maxRetryIntervalMs,
        bool withstandConnectivityLoss,
        int? maxConnectivityLossSecs,
        int? connectivityRetryDelaySecs,
        int? reaperDeferralPeriodSecs) : this(
                                              provider,
                                              connectionString,
                                              maxRetries,
                                              minRetryIntervalMs,
                                              maxRetryIntervalMs,
                                              withstandConnectivityLoss) {
      // Runs after the private constructor has validated and set the shared fields. For example,
      // null here gives 5 * 60 = 300 seconds.
      MaxConnectivityLossSecs = maxConnectivityLossSecs ?? DefaultMaxConnectivityLossSecs;
      ConnectivityRetryDelaySecs = connectivityRetryDelaySecs ?? DefaultConnectivityRetryDelaySecs;
      ReaperDeferralPeriodSecs = reaperDeferralPeriodSecs ?? DefaultReaperDeferralPeriodSecs;
    }

    DALConnection(
        DbProviderFactory provider,
        string connectionString,
        int? maxRetries,
        int? minRetryIntervalMs,
        int? maxRetryIntervalMs,
        bool withstandConnectivityLoss) {
      // An empty string is rejected as well as null, and both cases throw ArgumentNullException.
      if (string.IsNullOrEmpty(connectionString)) {
        throw new ArgumentNullException(nameof(connectionString));
      }

      // The provider is checked after the connection string, so a call with both missing reports
      // connectionString.
      Provider = provider ?? throw new ArgumentNullException(nameof(provider));
      ConnectionString = connectionString;
      MaxRetries = maxRetries ?? DefaultMaxRetries;
      MinRetryIntervalMs = minRetryIntervalMs ?? DefaultMinRetryIntervalMs;
      MaxRetryIntervalMs = maxRetryIntervalMs ?? DefaultMaxRetryIntervalMs;
      WithstandConnectivityLoss = withstandConnectivityLoss;
    }

    /// <summary>
    /// With all nulls passed to the nine-argument constructor and withstand true, this prints
    /// (5,500ms,1000ms,True,300s,10s,45s) after the traced connection string.
    /// </summary>
    public override string ToString() {
      string connectionStringForDisplay = SqlUtils.ConnectionStringForTracing(ConnectionString);
      return string.Format(CultureInfo.InvariantCulture, "DALConnection[{0}:({1},{2}ms,{3}ms,{4},{5}s,{6}s,{7}s)]",
          connectionStringForDisplay, MaxRetries, MinRetryIntervalMs, MaxRetryIntervalMs, WithstandConnectivityLoss,
          MaxConnectivityLossSecs, ConnectivityRetryDelaySecs, ReaperDeferralPeriodSecs);
    }
  }
}
