// Stand-in for IIS's Windows authentication, which Mono lacks: the caller's account name comes from
// the Authorization header (Basic is enough; no password check) and becomes a WindowsPrincipal for
// that local account. An account unknown to the machine gets 401; no credentials stay anonymous.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace authxws.stubs
{
      public class WindowsAuthModule : IHttpModule
      {
            public void Init(HttpApplication app)
            {
                  app.AuthenticateRequest += delegate
                  {
                        string header = app.Request.Headers["Authorization"];
                        if (header == null)
                              return;
                        string[] parts = header.Split(' ');
                        string account = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Split(':')[0];
                        WindowsIdentity id = new WindowsIdentity(account, parts[0]);
                        if (id.Name != "")
                              app.Context.User = new WindowsPrincipal(id);
                        else
                        {
                              app.Response.StatusCode = 401;
                              app.CompleteRequest();
                        }
                  };
            }

            public void Dispose()
            {
            }
      }
}
