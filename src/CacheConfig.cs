using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Data;

using System.Web.UI;
using System.Web;
using System.Web.Caching;

namespace PelneLia.Caching
{
	/// <summary>
	/// Handles application level configuration of caching for queries.
	/// </summary>
	public class CacheConfig
	{
		protected static string cacheSettingsConfigName = "CacheSettings";
		protected static string EnableCachingKey = "EnableCaching";
		protected static string RequireKeyDefinitionInConfigKey = "RequireKeyDefinitionInConfig";
		protected static string DefaultCacheDurationUnitsKey = "DefaultCacheDurationUnits";
		protected static string DefaultCacheDurationValueKey = "DefaultCacheDurationValue";
		protected static NameValueCollection config;
		protected static HttpContext context;
		static CacheConfig()
		{
			try
			{
				// Any failure here stops the type from initialising, and every later use of
				// CacheConfig throws TypeInitializationException.
				config = (NameValueCollection) ConfigurationSettings.GetConfig(cacheSettingsConfigName);
			}
			catch (Exception exc)
			{
				throw new ConfigurationException("Configuration section " + cacheSettingsConfigName + " is not defined correctly in web.config.", exc);
			}

			try
			{
				// Boolean.Parse throws on a missing or non-boolean entry, so the settings section
				// must define this key.
				EnableCaching = Boolean.Parse(config[EnableCachingKey]);
			}
			catch (Exception exc)
			{
				throw new ConfigurationException(EnableCachingKey + " is not defined as either 'true' or 'false' in configuration section " + cacheSettingsConfigName, exc);
			}

			try
			{
				RequireKeyDefinitionInConfig = Boolean.Parse(config[RequireKeyDefinitionInConfigKey]);
			}
			catch (Exception exc)
			{
				throw new ConfigurationException(RequireKeyDefinitionInConfigKey+ " is not defined as either 'true' or 'false' in configuration section " + cacheSettingsConfigName, exc);
			}

			try
			{
				// Both the units and the value must be present. Units other than "seconds",
				// "minutes" or "hours" throw InvalidCastException, which the handler below turns
				// into a ConfigurationException.
				DefaultCacheDuration = GetTimeSpanFromUnits(config[DefaultCacheDurationUnitsKey], Int32.Parse(config[DefaultCacheDurationValueKey]));
			}
			catch (ConfigurationException exc)
			{
				// Rethrown so a ConfigurationException keeps its own message instead of being
				// wrapped by the generic handler below; "throw exc" resets the stack trace to this
				// point.
				throw exc;
			}
			catch (Exception exc)
			{
				throw new ConfigurationException("Invalid or missing value for " + DefaultCacheDurationUnitsKey + " in configuration.", exc);
			}

			// Read once, when the type is first used. If that happens outside a request there is
			// no context, and caching stays off for the life of the application domain.
			context = HttpContext.Current;
			if (context == null)
				EnableCaching = false;
		}

		/// <summary>
		/// Retrieves a TimeSpan from the selected number of units and an integer value.
		/// </summary>
		/// <param name="units">A string representing the type of value that value corresponds to.  Valid values are "seconds", "minutes" and "hours".</param>
		/// <param name="value">An integer the number of units the TimeSpan should be.</param>
		/// <returns>A TimeSpan of value units long.</returns>
		private static TimeSpan GetTimeSpanFromUnits(string units, int value)
		{
			switch (units)
			{
				case "seconds":
					return TimeSpan.FromSeconds(value);
				case "minutes":
					return TimeSpan.FromMinutes(value);
				case "hours":
					return TimeSpan.FromHours(value);
			}
			throw new InvalidCastException("Invalid time span units: " + units);
		}

		private static void VerifyCacheDuration(string key)
		{
			// A missing key is only an error when RequireKeyDefinitionInConfig is true; otherwise
			// GetCacheDuration falls back to the default duration.
			if (config[key] == null && RequireKeyDefinitionInConfig)
				throw new ConfigurationException(key + " is not defined in config section " + cacheSettingsConfigName + ".");
		}

		private static TimeSpan GetCacheDuration(string key)
		{
			VerifyCacheDuration(key);

			string config_value = config[key];
			if (config_value == null)
				return DefaultCacheDuration;

			try
			{
				// A per-key value is a bare number read in the default units, not its own units.
				// With DefaultCacheDurationUnits "minutes" and a key set to "5", the entry lives
				// five minutes.
				return GetTimeSpanFromUnits(config[DefaultCacheDurationUnitsKey], Int32.Parse(config_value));
			}
			catch (Exception exc)
			{
				// Only reached when parsing fails, so "default" in any letter case falls back to
				// DefaultCacheDuration; any other unparsable text is a configuration error.
				if (config_value.ToLower() == "default")
					return DefaultCacheDuration;

				throw new ConfigurationException("Invalid value for configuration key " + key + ".", exc);
			}
		}

		public static readonly bool RequireKeyDefinitionInConfig;
		public static readonly bool EnableCaching;
		public static readonly TimeSpan DefaultCacheDuration;

		/// <summary>
		/// Converts an array of arguments to a single string that can be pasted at the end any cache key to ensure the key is argument-depenedent.
		/// </summary>
		/// <param name="args">An array of arguments to be appended to a cache key.</param>
		/// <returns>A string that can be safely appended to a cache key and ensures the key will be keyed not just by the key value, but also by the arguments.</returns>
		private static string ArgsToString(object[] args)
		{
			string result = "";
			// Each value is preceded by its length, so arguments ("1", "23") and ("12", "3") get
			// different entries. A null argument, or a parameter whose Value is null, throws here.
			foreach (Object arg in args)
			{
				IDataParameter data_arg = arg as IDataParameter;
				string value;
				if (data_arg == null)
					value = arg.ToString();
				else
					value = data_arg.Value.ToString();
				result += value.Length + ":" + value;
			}
			return result;
		}

		/// <summary>
		/// Cache an object using standard configuration with the selected cache key.
		/// </summary>
		/// <param name="key">The key in the cache.  Getting an object with this key will return the object cached.</param>
		/// <param name="value">The object to be cached.</param>
		public static void EnCache(string key, object value)
		{
			EnCache(key, value, GetCacheDuration(key));
		}

		/// <summary>
		/// Cache an object for a non-standard amount of time.
		/// </summary>
		/// <param name="key">The key used to identify the object in the cache in the future.</param>
		/// <param name="value">The object to be cached.</param>
		/// <param name="cacheDuration">The duration of the cache.</param>
		public static void EnCache(string key, object value, TimeSpan cacheDuration)
		{
			// Traces go to the current request, if there is one; the context captured in the
			// static constructor belongs to whichever request first touched this type.
			HttpContext current = HttpContext.Current;
			if (!EnableCaching)
			{
				if (current != null)
					current.Trace.Warn("Caching is disabled.");
				return;
			}

			// Absolute expiry only; TimeSpan.Zero means no sliding expiration, so reads do not
			// extend the entry's life.
			context.Cache.Insert(key, value, null, DateTime.Now.Add(cacheDuration), TimeSpan.Zero);
			if (current != null)
				current.Trace.Write( key + " cached for a duration of " + cacheDuration + ".");
		}

		/// <summary>
		/// Shortened version of the DeCacheDataTable function that accepts no arguments for the callback function.
		/// </summary>
		/// <param name="key">The key to store the callback results in the cache.</param>
		/// <param name="callback">The callback function to get the DataTable in the cache.</param>
		/// <returns>A DataTable containing the result of callback, either pulled from the cache or run.</returns>
		public static DataTable DeCacheDataTable(string key, GetDataTableCallback callback)
		{
			// An empty argument array adds nothing to the key, so the bare key is used as the
			// cache key.
			return DeCacheDataTable(key, callback, new Object[] {} );
		}

		/// <summary>
		/// Shortened version of the DeCacheDataTable function that uses the configured cache duration for the key.
		/// </summary>
		/// <param name="key">The key to store the callback results in the cache.</param>
		/// <param name="callback">The callback function to get the DataTable in the cache.</param>
		/// <param name="callbackArguments">An array of arguments passed to the callback function.</param>
		/// <returns>A DataTable containing the result of callback, either pulled from the cache or run.</returns>
		public static DataTable DeCacheDataTable(string key, GetDataTableCallback callback, object[] callbackArguments)
		{
			return DeCacheDataTable(key, callback, callbackArguments, GetCacheDuration(key));
		}

		/// <summary>
		/// Shortened version of the DeCacheDataTable function that accepts the added duration parameter but does not ignore the cache.
		/// </summary>
		/// <param name="key">The key to store the callback results in the cache.</param>
		/// <param name="callback">The callback function to get the DataTable in the cache.</param>
		/// <param name="callbackArguments">An array of arguments passed to the callback function.</param>
		/// <param name="cacheDuration">The length of time the cache will be valid for.</param>
		/// <returns>A DataTable containing the result of callback, either pulled from the cache or run.</returns>
		public static DataTable DeCacheDataTable(string key, GetDataTableCallback callback, object[] callbackArguments, TimeSpan cacheDuration)
		{
			return DeCacheDataTable(key, callback, callbackArguments, cacheDuration, false);
		}

		/// <summary>
		/// Uncaches a cached datatable using the specified callback function.
		/// </summary>
		/// <param name="key">The key with which to store and retrieve the results from the cache.</param>
		/// <param name="callback">The function description to use for returning a data table for caching.</param>
		/// <param name="callbackArguments">An array of arguments to pass to the callback function.</param>
		/// <param name="cacheDuration">How long to cache the DataTable.</param>
		/// <param name="IgnoreCache">Whether to bypass the cache and immediately run the callback.</param>
		/// <returns>A DataTable based on the callback function, either pulled from the cache or from the callback.</returns>
		public static DataTable DeCacheDataTable(string key, GetDataTableCallback callback, object[] callbackArguments, TimeSpan cacheDuration, bool IgnoreCache)
		{
			DataTable result;

			// Don't take any chances if IgnoreCache is set.
			if (IgnoreCache || !EnableCaching)
			{
				// With caching off the callback runs on every call and nothing is stored, and the
				// key is not checked against configuration.
				return callback(callbackArguments);
			}

			VerifyCacheDuration(key);

			// make the key argument-sensitive
			key += ArgsToString(callbackArguments);

			// The lookup key is the config key plus the argument text, so each distinct argument
			// list gets its own entry; VerifyCacheDuration above still checks the bare key, since
			// config has no argument-suffixed names.
			result = context.Cache[key] as DataTable;
			if (result == null)
			{
				// Cache.Insert rejects null values, so a null result is returned without being cached.
				result = callback(callbackArguments);
				if (result != null)
					EnCache(key, result, cacheDuration);
			}

			return result;
		}
	}

	/// <summary>
	/// Expected interface for any function to be uncached using the DeCacheDataTable.  Note: Downcasting operations are not legal in return types so the actual return type must be DataTable.  Other types are not allowed.
	/// </summary>
	public delegate DataTable GetDataTableCallback(object[] args);
}
