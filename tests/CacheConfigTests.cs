/*
 * Checks CacheConfig against web.config settings written for each test, each set in its own
 * ASP.NET application built by Site. Jobs run in that application's domain, so CacheConfig's
 * static state and the calls counter belong to one site: a fresh site starts with calls at zero
 * and its settings not yet read. Good is built once and shared by the tests that need only valid
 * settings. Tests that need other settings, or a first read outside a request, build their own
 * site.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using Xunit;

namespace PelneLia.Caching.Tests
{
	/// <summary>
	/// Runs CacheConfig inside ASP.NET applications of its own; the jobs run in the application's domain and return what they saw.
	/// </summary>
	public class CacheConfigTests
	{
		/// <summary>
		/// Lazy builds this site only on first use; "Bad" holds a duration that is not a number,
		/// for the failing EnCache call.
		/// </summary>
		static readonly Lazy<Site> Good = new Lazy<Site>(() => Site.Create(Settings("true", "minutes") + Entry("Customers", "5") + Entry("Orders", "Default") + Entry("Bad", "abc")));
		static int calls;

		static string Entry(string key, string value)
		{
			return "<add key=\"" + key + "\" value=\"" + value + "\" />";
		}

		static string Settings(string enableCaching, string units)
		{
			// DefaultCacheDurationValue 10 with units "minutes" gives the ten-minute default the
			// first test expects.
			return Entry("EnableCaching", enableCaching) + Entry("RequireKeyDefinitionInConfig", "true") + Entry("DefaultCacheDurationUnits", units) + Entry("DefaultCacheDurationValue", "10");
		}

		static DataTable Table(object[] args)
		{
			// Counts callback runs, that is cache misses, inside the site's domain.
			calls++;
			DataTable table = new DataTable();
			table.Columns.Add("Customer");
			// Concat joins every argument, so { "b", "ob" } and { "bob" } give the same row.
			table.Rows.Add(String.Concat(args));
			return table;
		}

		[Fact]
		public void SettingsComeFromTheSection()
		{
			Assert.Equal(new object[] { true, TimeSpan.FromMinutes(10) }, (object[]) Good.Value.Run(() => new object[] { CacheConfig.EnableCaching, CacheConfig.DefaultCacheDuration }));
		}

		[Theory]
		[InlineData("yes", "minutes", "EnableCaching")]
		[InlineData("true", "days", "DefaultCacheDurationUnits")]
		public void BadSettingFailsNamingItsKey(string enableCaching, string units, string key)
		{
			Site site = Site.Create(Settings(enableCaching, units));
			// A bad setting surfaces as a TypeInitializationException wrapping a
			// ConfigurationException, so each case needs a new site whose type is not yet
			// initialized.
			TypeInitializationException exc = Assert.Throws<TypeInitializationException>(() => site.Run(() => CacheConfig.EnableCaching));
			Assert.IsType<ConfigurationException>(exc.InnerException);
			Assert.Contains(key, exc.InnerException.Message);
		}

		[Fact]
		public void FirstUseOutsideARequestTurnsCachingOff()
		{
			Site site = Site.Create(Settings("true", "minutes") + Entry("Customers", "5"));
			// When the setting is first read outside a request it is false, and the test expects
			// it to stay off: both later lookups run the callback, so calls reaches 2.
			Assert.Equal(false, site.Run(() => CacheConfig.EnableCaching, false));
			Assert.Equal(2, site.Run(() =>
			{
				CacheConfig.DeCacheDataTable("Customers", Table);
				CacheConfig.DeCacheDataTable("Customers", Table);
				return calls;
			}));
		}

		[Fact]
		public void EnCachePutsTheValueUnderAConfiguredKey()
		{
			Assert.Equal(new object[] { "ann", "bob" }, (object[]) Good.Value.Run(() =>
			{
				CacheConfig.EnCache("Customers", "ann");
				CacheConfig.EnCache("Orders", "bob");
				return new object[] { HttpRuntime.Cache["Customers"], HttpRuntime.Cache["Orders"] };
			}));
			// Outside a request, EnCache still stores the value, because this site's caching was
			// first read inside one.
			Assert.Equal("dan", Good.Value.Run(() => { CacheConfig.EnCache("Orders", "dan"); return HttpRuntime.Cache["Orders"]; }, false));
			// RequireKeyDefinitionInConfig is true, so an unconfigured key throws, and so does the
			// non-numeric "Bad".
			Assert.Throws<ConfigurationException>(() => Good.Value.Run(() => { CacheConfig.EnCache("Missing", "cy"); return null; }));
			Assert.Throws<ConfigurationException>(() => Good.Value.Run(() => { CacheConfig.EnCache("Bad", "cy"); return null; }));
		}

		[Fact]
		public void DeCacheDataTableRunsTheCallbackOnlyOnAMiss()
		{
			Assert.Equal(new object[] { true, "bob", 3, 5, null }, (object[]) Good.Value.Run(() =>
			{
				DataTable ann = CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "ann" });
				bool cached = ann == CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "ann" });
				DataTable bob = CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "bob" });
				// Expected misses are ann, bob and { "b", "ob" }, which is cached apart from {
				// "bob" } though its row matches, giving 3. The two calls passing true both run
				// the callback, giving 5.
				CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "b", "ob" });
				int misses = calls;
				CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "ann" }, TimeSpan.FromMinutes(1), true);
				CacheConfig.DeCacheDataTable("Customers", Table, new object[] { "ann" }, TimeSpan.FromMinutes(1), true);
				return new object[] { cached, bob.Rows[0][0], misses, calls, CacheConfig.DeCacheDataTable("Customers", args => null, new object[] { "cy" }) };
			}));
		}
	}
}
