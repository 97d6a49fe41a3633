using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace PelneLia.Caching.Example
{
	/// <summary>
	/// Does the web server's part for the example site: makes its ASP.NET application and runs the page addresses given on the command line through it.
	/// </summary>
	public class Program : MarshalByRefObject
	{
		public static void Main(string[] args)
		{
			string site = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			Program host = (Program) ApplicationHost.CreateApplicationHost(typeof(Program), "/", site);
			foreach (string address in args)
				Console.WriteLine(address + ": " + host.Get(address));
		}

		/// <summary>
		/// Runs one page address, such as "Default.aspx?customer=ann", as a request of this application and returns what the page wrote.
		/// </summary>
		public string Get(string address)
		{
			string[] parts = address.Split(new char[] { '?' }, 2);
			StringWriter output = new StringWriter();
			HttpRuntime.ProcessRequest(new SimpleWorkerRequest(parts[0], parts.Length > 1 ? parts[1] : "", output));
			return output.ToString().Trim();
		}
	}
}
