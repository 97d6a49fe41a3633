using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace PelneLia.Caching.Tests
{
	/// <summary>
	/// An ASP.NET application over a site folder of its own, whose web.config holds the given CacheSettings entries.
	/// </summary>
	public class Site : MarshalByRefObject
	{
		public static Site Create(string cacheSettings)
		{
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site" + (uint) cacheSettings.GetHashCode());
			Directory.CreateDirectory(Path.Combine(folder, "bin"));
			foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
				File.Copy(dll, Path.Combine(folder, "bin", Path.GetFileName(dll)), true);
			File.WriteAllText(Path.Combine(folder, "web.config"),
				"<configuration><configSections><section name=\"CacheSettings\" type=\"System.Configuration.NameValueSectionHandler\" /></configSections>" +
				"<CacheSettings>" + cacheSettings + "</CacheSettings></configuration>");
			return (Site) ApplicationHost.CreateApplicationHost(typeof(Site), "/", folder);
		}

		/// <summary>
		/// Runs job in this application, within a request of it when inRequest is true.
		/// </summary>
		public object Run(Func<object> job, bool inRequest = true)
		{
			if (inRequest)
				HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
			try
			{
				return job();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}
	}
}
