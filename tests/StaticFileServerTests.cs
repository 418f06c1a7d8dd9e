/*
 * Runs a StaticFileServer on a local port against a temporary folder or tar archive and checks the
 * HTTP answers it gives: files with their content type, 304 for a matching ETag, 404 outside the
 * root or for a missing entry, and 206 for a byte range.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using tar_cs;
using Xunit;

public class StaticFileServerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own server and folder.
    /// </summary>
    private readonly StaticFileServer server = new StaticFileServer();
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public StaticFileServerTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, "site"));
    }

    public void Dispose()
    {
        // The listener is stopped before the folder goes, so no request is left reading files that
        // are being deleted.
        server.StopListening();
        Directory.Delete(folder, true);
    }

    private HttpWebResponse Get(string path, string etag = null)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + server.Port + path);
        // With no proxy, the request goes straight to the local listener.
        request.Proxy = null;
        if (etag != null)
            request.Headers["If-None-Match"] = etag;
        // GetResponse throws a WebException for statuses such as 304 and 404; when it carries a
        // response, that response is returned so the test can check its status.
        try
        {
            return (HttpWebResponse)request.GetResponse();
        }
        catch (WebException e) when (e.Response != null)
        {
            return (HttpWebResponse)e.Response;
        }
    }

    private static string Body(HttpWebResponse response)
    {
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            return reader.ReadToEnd();
    }

    [Fact]
    public void ServesAFileOfTheFolderAndNotModifiedForItsETag()
    {
        File.WriteAllText(Path.Combine(folder, "site", "page.html"), "<p>note</p>");
        server.SetRootPath(Path.Combine(folder, "site"));

        HttpWebResponse response = Get("/page.html");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/html", response.ContentType);
        // This ETag is sent back as If-None-Match in the second request.
        string etag = response.Headers[HttpResponseHeader.ETag];
        Assert.Equal("<p>note</p>", Body(response));

        using (HttpWebResponse again = Get("/page.html", etag))
            Assert.Equal(HttpStatusCode.NotModified, again.StatusCode);
        // A query, such as a cache-busting one, is no part of the file's name.
        Assert.Equal("<p>note</p>", Body(Get("/page.html?v=2")));
    }

    [Fact]
    public void RefusesAPathOutsideTheRoot()
    {
        // The secret file sits in the parent of the root, one level up from "site".
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "secret");
        server.SetRootPath(Path.Combine(folder, "site"));

        // The listener decodes the path once, so the server itself sees "/..%2fsecret.txt".
        using (HttpWebResponse response = Get("/..%252fsecret.txt"))
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public void ServesAnEntryOfAnArchive()
    {
        string archive = Path.Combine(folder, "note.anpf");
        using (FileStream stream = File.Create(archive))
        using (TarWriter writer = new TarWriter(stream))
        {
            writer.Write(new MemoryStream(Enumerable.Range(0, 600).Select(i => (byte)i).ToArray()), 600, "0.caf");
            writer.Write(new MemoryStream(new byte[] { (byte)'b', (byte)'{', (byte)'}' }), 3, "style.css");
        }
        // With an archive as the root, a request path names an entry of the archive.
        server.SetRootPath(archive);

        HttpWebResponse response = Get("/style.css");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/css", response.ContentType);
        Assert.Equal("b{}", Body(response));
        using (HttpWebResponse missing = Get("/other.css"))
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

        // A player seeking in a recording asks for a range of it.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + server.Port + "/0.caf");
        request.Proxy = null;
        // The range is inclusive, so 4 bytes come back; the entry's byte i is i mod 256, so bytes
        // 300 to 303 are 44 to 47.
        request.AddRange(300, 303);
        using (HttpWebResponse range = (HttpWebResponse)request.GetResponse())
        using (MemoryStream body = new MemoryStream())
        {
            Assert.Equal(HttpStatusCode.PartialContent, range.StatusCode);
            range.GetResponseStream().CopyTo(body);
            Assert.Equal(new byte[] { 44, 45, 46, 47 }, body.ToArray());
        }
    }
}
