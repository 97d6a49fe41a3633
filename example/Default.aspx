<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="PelneLia.Caching" %>
<script runat="server">
	/// <summary>
	/// Builds a one-row table of the customer and the time the row was made.
	/// </summary>
	static DataTable GetCustomer(object[] args)
	{
		DataTable table = new DataTable();
		table.Columns.Add("Customer");
		table.Columns.Add("Made");
		table.Rows.Add(args[0], DateTime.Now.ToString("HH:mm:ss.fff"));
		return table;
	}
</script>
<%
	DataRow row = CacheConfig.DeCacheDataTable("Customer", GetCustomer, new object[] { Request["customer"] }).Rows[0];
	Response.Write(row["Customer"] + ", made at " + row["Made"]);
%>
