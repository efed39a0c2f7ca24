using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Yak.Cli
{
  /// <summary>
  /// Receives the sign-in service's redirect on http://localhost:5123/. The service puts the token
  /// in the URL fragment, which a browser does not send, so a request without a query gets a page
  /// that sends the fragment back as the query; the state in it must match _state.
  /// </summary>
  static class Listener
  {
    internal static readonly string _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    const string Prefix = "http://localhost:5123/";

    const string RelayPage =
      "<html><body><script>window.location.replace(window.location.pathname + '?' + window.location.hash.substring(1));</script></body></html>";

    /// <summary>
    /// True once a token with the right state came in; it is then cached for Helpers.GetToken(),
    /// or shown when cache is false. False on a wrong state or when nothing came within timeout.
    /// </summary>
    public static async Task<bool> Listen(int timeout, bool cache)
    {
      using (var listener = new HttpListener())
      {
        listener.Prefixes.Add(Prefix);
        listener.Start();
        var deadline = Task.Delay(timeout);
        while (true)
        {
          var next = listener.GetContextAsync();
          if (await Task.WhenAny(next, deadline) == deadline)
          {
            Log.Error("Timed out waiting for the sign-in to finish");
            return false;
          }
          var context = await next;
          var query = context.Request.QueryString;
          var token = query["access_token"];
          if (token == null)
          {
            Respond(context, RelayPage);
            continue;
          }
          if (query["state"] != _state)
          {
            Respond(context, "Sign-in failed: the state did not match. You can close this window.");
            Log.Error("The sign-in answer did not carry this login's state");
            return false;
          }
          Respond(context, "Signed in. You can close this window.");
          if (cache)
          {
            Directory.CreateDirectory(Path.GetDirectoryName(Helpers.TokenPath));
            File.WriteAllText(Helpers.TokenPath, token);
          }
          else
          {
            Console.WriteLine("Your API key is:\n\n" + token + "\n");
          }
          return true;
        }
      }
    }

    static void Respond(HttpListenerContext context, string html)
    {
      var body = Encoding.UTF8.GetBytes(html);
      context.Response.ContentType = "text/html; charset=utf-8";
      context.Response.OutputStream.Write(body, 0, body.Length);
      context.Response.Close();
    }
  }
}
