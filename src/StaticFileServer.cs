#define TRACE
using System;
using System.Net;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using tar_cs;
using System.Collections.Generic;
using FileFolderOpenDialog;

/// <summary>
/// Serves files from a root folder or from a tar archive. One thread accepts connections, and each
/// request is handled on a thread-pool thread.
/// </summary>
public sealed class StaticFileServer
{
	private HttpListener ls_listener;
	private Thread tr_listener;
	private string st_path;
	private string st_hash;
	public int Port = 25010;
	private Dictionary<string, long> di_filepos = new Dictionary<string, long>();
	private ElapsedTimer cl_perf = new ElapsedTimer();
	private Dictionary<string, DateTime> di_lastModified = new Dictionary<string, DateTime>();

	public StaticFileServer()  //MAIN CONSTRUCTOR
	{
		StartListening();   //Start web server
	}

	public void SetRootPath(string path)
	{
		// A new GUID per root changes every ETag, so browsers cannot reuse cached replies that
		// were made for an earlier root.
		st_hash = Guid.NewGuid().ToString();         // for caching issues
		st_path = path;       // path to root directory
	}

	//////////////////////////////////////////////////////////////////////////////////////////
	//
	//		Start Web Server
	//

	public void StartListening()
	{
		// Tries up to 50 ports starting at Port. Each failed Start moves on to the next number, so
		// Port ends up holding the port that bound.
		for (int i = 0; i < 50; i++)
		{
			try
			{
				ls_listener = new HttpListener();
				ls_listener.Prefixes.Add(string.Format("http://localhost:{0}/", Port));
				ls_listener.Start();
				break;  //successfully bound to port
			}
			catch (Exception e)
			{
				// After the last failure the bind error is wrapped and rethrown, so construction
				// fails instead of running without a listener.
				if (i == 49)
					throw new Exception("Ports 25010-25060 already used on your system. Cannot start Class_WebServer.", e);
			}
			Port++;   //if already used port, choose different number
		}
		// GetContext blocks, so accepting runs on its own thread and each context is handed to the
		// thread pool.
		tr_listener = new Thread(() =>       //asynch. waiting for incoming connections!
		{
			try
			{
				while (true)
				{
					var context = ls_listener.GetContext();

					Trace.WriteLine("incoming");
					ThreadPool.QueueUserWorkItem(new WaitCallback(HandleRequest), context);
				}
			}
			catch (HttpListenerException)
			{
				// Stopping or aborting the listener makes GetContext throw HttpListenerException,
				// which ends this loop.
				return; //nothing to do
			}
		});
		tr_listener.Start(); //start asynch listen thread
	}

	public void StopListening()
	{

		try
		{
			// The listener is stopped before the thread is aborted so that the blocked GetContext
			// returns first.
			ls_listener.Stop();
			tr_listener.Abort();
			ls_listener.Abort();
		}
		catch { }
		finally { ls_listener = null; }
	}
	//////////////////////////////////////////////////////////////////////////////////////////
	//
	//		Serve client request
	//
	public void HandleRequest(object obj)
	{
		bool isTar = false;
		string tarFile = String.Empty;
		cl_perf.Start("requestHandling");
		HttpListenerContext context = (HttpListenerContext)obj;

		string localPath = context.Request.Url.AbsolutePath;
		HttpListenerResponse response = context.Response;

		Trace.WriteLine(context.Request.ToString());

		response.ContentType = loGetContentType(localPath); //mime type

		var headers = context.Request.Headers;
		Trace.WriteLine("Request for " + localPath);

		foreach (var h in headers.AllKeys)
		{
			Trace.WriteLine(string.Format("Header {0}: {1}", h, headers[h]));
		}

		// The ETag is the root GUID followed by the path, for example "<guid>/index.html"; a query
		// such as "?v=1" takes no part in it or in finding the file.
		response.Headers.Add(HttpResponseHeader.ETag, st_hash + localPath);
		cl_perf.Start("loading");

		try
		{
			// Only an archive entry answers a range request; a folder file is refused as not found.
			if (context.Request.Headers["Range"] != null && (File.GetAttributes(st_path) & FileAttributes.Directory) == FileAttributes.Directory) { throw new FileNotFoundException(); }

			// caching
			if (context.Request.Headers["If-None-Match"] == response.Headers[HttpResponseHeader.ETag] && !localPath.EndsWith("softvideo.html", StringComparison.CurrentCultureIgnoreCase))
			{
				// The ETag matches, so 304 is sent with no body. softvideo.html is excluded and is
				// always sent in full.
				context.Response.StatusCode = (int)HttpStatusCode.NotModified;
				context.Response.OutputStream.Close();
				return;
			}

			// TAR VERSION
			if ((File.GetAttributes(st_path) & FileAttributes.Directory) == FileAttributes.Directory)
			{
				if (isTar)
				{
					using (FileStream fs = File.OpenRead(st_path + "/" + tarFile))
					using (var ms = new MemoryStream())
					{
						ms.Position = 0;
						var b = new byte[1024 * 1024];
						int bytesread = 0;
						while ((bytesread = ms.Read(b, 0, b.Length)) > 0)
						{
							context.Response.OutputStream.Write(b, 0, bytesread);
						}
						context.Response.OutputStream.Close();
					}
				}
				else
				{
					// The root is a folder, so the file is resolved below the root and streamed
					// with its length set first.
					using (FileStream fs = File.OpenRead(loResolveLocalPath(localPath)))
					{
						context.Response.ContentLength64 = fs.Length;
						fs.CopyTo(context.Response.OutputStream);
						context.Response.OutputStream.Close();
					}
				}
			}
			else
			{
				// TAR VERSION inside main tar.gz file

				using (FileStream fs = File.OpenRead(st_path))
				{
					// The root is an archive, so entries are scanned in order until "/" plus the
					// entry name equals the request path. Reaching the end gives 404.
					var tarReader = new TarReader(fs);

					while (true)
					{
						if (!tarReader.MoveNext(true))
							throw new FileNotFoundException();
						if (isTar) // we are inside a tar
						{
							if (tarReader.FileInfo.FileName != tarFile)
							{
								continue; // go to next try
							}
							else
							{
								using (MemoryStream ms = new MemoryStream())
								{
									tarReader.Read(ms);
									ms.Flush();
									ms.Position = 0;

									using (MemoryStream ms2 = new MemoryStream())
									{
										ms2.Flush();

										context.Response.ContentLength64 = ms2.Length;
										ms2.Position = 0;
										var b = new byte[1024 * 1024];
										int bytesread = 0;
										while ((bytesread = ms2.Read(b, 0, b.Length)) > 0)
										{
											context.Response.OutputStream.Write(b, 0, bytesread);
										}
										context.Response.OutputStream.Flush();

										context.Response.OutputStream.Close();
									}
								}

								//success condition
								return;
							}
						}
						else
						{
							if (("/" + tarReader.FileInfo.FileName) == localPath)
							{
								//success condition
								break;
							}
						}
					}

					// we found a requested file!

					if (context.Request.Headers["Range"] != null) //Audio File and seek
					{
						// "bytes=100-199" splits into ["bytes", "100", "199"]. An empty end value
						// means up to the last byte of the entry.
						string[] tbSplit = context.Request.Headers["Range"].Split(new[] { '=', '-' });
						long min = long.Parse(tbSplit[1]);
						long max = tbSplit[2].Length > 0 ? long.Parse(tbSplit[2]) : tarReader.FileInfo.SizeInBytes - 1;
						context.Response.StatusCode = 206;
						context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", min, max, tarReader.FileInfo.SizeInBytes));
						// Both ends are inclusive, so 100-199 gives 100 bytes.
						context.Response.ContentLength64 = max - min + 1;
						tarReader.Read(context.Response.OutputStream, min, (max - min + 1));
						context.Response.OutputStream.Close();
					}
					else //Normal Web File
					{
						context.Response.ContentLength64 = tarReader.FileInfo.SizeInBytes;
						tarReader.Read(context.Response.OutputStream);
						context.Response.OutputStream.Close();
					}
				}
			}


		}
		catch (HttpListenerException)
		{
			//maybe the user closed the browser and left the app running
			//or listener was aborted due to app close
		} catch (Exception)
		{
			// Any other failure, including a missing file or a malformed header, is answered with
			// 404.
			context.Response.StatusCode = 404;
			context.Response.OutputStream.Close();
		} finally
		{
			cl_perf.Stop();
		}
	}


	//////////////////////////////////////////////////////////////////////////////////////////
	//
	//		Map request path to a file below the root directory
	//
	private string loResolveLocalPath(string relative)
	{
		// The root gets exactly one trailing separator, so a root of "C:\web" cannot match
		// "C:\webx\a".
		string root = Path.GetFullPath(st_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string full = Path.GetFullPath(st_path + Uri.UnescapeDataString(relative));
		// A decoded path using ".." that resolves outside the root is refused as not found.
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			throw new FileNotFoundException();
		return full;
	}

	//////////////////////////////////////////////////////////////////////////////////////////
	//
	//		Get content mime type 'string'
	//
	string loGetContentType(string path)
	{
		// Takes the text after the last dot. With no dot, the whole path is used and the result
		// falls through to text/plain.
		string type = path.Substring(path.LastIndexOf('.') + 1);

		if (type.Equals("css"))
			return "text/css";
		if (type.Equals("js"))
			return "application/x-javascript";
		if (type.Equals("html"))
			return "text/html";
		if (type.Equals("png"))
			return "image/png";
		if (type.Equals("woff"))
			return "application/font-woff";
		return "text/plain";
	}
}
