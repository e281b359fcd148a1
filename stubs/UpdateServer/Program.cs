// Stand-in for the update web service and its file share, which can't be had here.
// Usage: UpdateServer <port> <folder> <version ini name> <program name>
// Listens on 127.0.0.1:<port>, answers the four SOAP calls of the AutoUpdate client
// (document/literal, namespace http://tempuri.org/) from <folder>/versions.txt
// (lines "FileName=Version"; without it GetVersionAutoUpdateScaning answers no DataSet),
// and serves the files of <folder> at GET /files/<name> with Content-Length, 404 when missing.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

class Program
{
	const string Ns = "http://tempuri.org/";
	static string folder, iniName, appName;

	static void Main(string[] args)
	{
		folder = Path.GetFullPath(args[1]);
		iniName = args[2];
		appName = args[3];

		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
		listener.Start();
		Console.WriteLine("UpdateServer listening on port " + args[0] + ", folder " + folder);
		while (true)
			ThreadPool.QueueUserWorkItem(Handle, listener.GetContext());
	}

	static void Handle(object state)
	{
		HttpListenerContext ctx = (HttpListenerContext)state;
		try
		{
			if (ctx.Request.HttpMethod == "POST")
				Answer(ctx);
			else
				Serve(ctx);
		}
		catch (Exception ex)
		{
			// the client may close a response before reading its body (size check)
			Console.WriteLine(ctx.Request.Url + ": " + ex.Message);
		}
		finally
		{
			try { ctx.Response.Close(); } catch (Exception) { }
		}
	}

	static void Serve(HttpListenerContext ctx)
	{
		string path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath)));
		if (!ctx.Request.Url.AbsolutePath.StartsWith("/files/") || !File.Exists(path))
		{
			ctx.Response.StatusCode = 404;
			return;
		}
		byte[] data = File.ReadAllBytes(path);
		ctx.Response.ContentLength64 = data.Length;
		ctx.Response.OutputStream.Write(data, 0, data.Length);
	}

	static void Answer(HttpListenerContext ctx)
	{
		string action = ctx.Request.Headers["SOAPAction"].Trim('"');
		string method = action.Substring(action.LastIndexOf('/') + 1);

		MemoryStream body = new MemoryStream();
		XmlWriterSettings settings = new XmlWriterSettings();
		settings.Encoding = new UTF8Encoding(false);
		XmlWriter w = XmlWriter.Create(body, settings);
		w.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
		w.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
		w.WriteStartElement(method + "Response", Ns);

		if (method == "GetVersionAutoUpdateScaning")
		{
			DataSet ds = ReadVersions();
			if (ds != null)
			{
				w.WriteStartElement(method + "Result", Ns);
				ds.WriteXmlSchema(w);
				ds.WriteXml(w, XmlWriteMode.DiffGram);
				w.WriteEndElement();
			}
		}
		else if (method == "GetOMS_VersionFile")
			w.WriteElementString(method + "Result", Ns, iniName);
		else if (method == "GetOMSAutoUpdate_appName")
			w.WriteElementString(method + "Result", Ns, appName);
		else if (method == "GetAutoUpdatePath")
			w.WriteElementString(method + "Result", Ns, "http://" + ctx.Request.Url.Authority + "/files");
		else
			throw new ArgumentException("unknown SOAP action " + action);

		w.WriteEndDocument();
		w.Flush();
		ctx.Response.ContentType = "text/xml; charset=utf-8";
		ctx.Response.ContentLength64 = body.Length;
		body.WriteTo(ctx.Response.OutputStream);
	}

	static DataSet ReadVersions()
	{
		string list = Path.Combine(folder, "versions.txt");
		if (!File.Exists(list))
			return null;

		DataSet ds = new DataSet("dsVersion");
		DataTable table = ds.Tables.Add("dsVersionAutoUpdate");
		table.Columns.Add("FileName");
		table.Columns.Add("Version");
		foreach (string line in File.ReadAllLines(list))
		{
			int eq = line.IndexOf('=');
			if (eq > 0)
				table.Rows.Add(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
		}
		ds.AcceptChanges();
		return ds;
	}
}
