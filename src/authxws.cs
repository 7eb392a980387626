using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data.SqlClient;
using System.Security.Principal;

namespace authxws
{
       /// <summary>
       /// Diagnostic service that reports the caller's identity as seen by ASP.NET and, optionally,
       /// by SQL Server.
       /// </summary>
       public class AuthxWS : System.Web.Services.WebService
       {
             #region Component Designer generated code

             public AuthxWS()
             {
                  InitializeComponent();
             }

             /// <summary> 
             /// Required designer variable.
             /// </summary>
             private System.ComponentModel.IContainer components = null;

             /// <summary> 
             /// Required method for Designer support - do not modify 
             /// the contents of this method with the code editor.
             /// </summary>
             private void InitializeComponent()
             {
             }

             /// <summary> 
             /// Clean up any resources being used.
             /// </summary>
             protected override void Dispose( bool disposing )
             {
                  if(disposing && components != null)
                  {
                        components.Dispose();
                  }
                  base.Dispose(disposing);
             }
             #endregion

             [WebMethod]
             public string TestKerbSfu()
             {
                  string result = null;
                  SoapException exception = null;
                  try
                  {
                        /* Tell our caller what user the web method context has. If the web
                          method has Windows NT Impersonation configured to use the clent's
                          token, the IIS user context here should match the client user context.
                          Furthermore, no matter which user context we have at this point, the
                          web method ought to be able to connect to the local SQL server as the
                          SQL authority will arrange for this. so, we'll call ConnectToSql
                          to retrieve the user name that SQL knows us as. This should always
                          be a "domainname\accountname" for Kerberos authentication as opposed
                          to "domainname\machinename$" for NTLM authentication. */
                        result = "web method user context: " + this.Context.User.Identity.Name +
                              "; AuthenticationType: " +
                              this.Context.User.Identity.AuthenticationType;

                        string sqlServer = System.Configuration.ConfigurationSettings.AppSettings["sqlServer"];
                        // A missing or empty sqlServer setting skips the database check and
                        // reports only the web method's user context.
                        if (sqlServer != null && sqlServer != "")
                        {
                              // if we're a web method we ought to have a windows identity:
                              WindowsIdentity id = this.Context.User.Identity as WindowsIdentity;

                              // get the token for the current user context and impersonate:
                              WindowsImpersonationContext imp = id.Impersonate();

                              // get the user name we're recognized by SQL server as:
                              String sname;
                              try
                              {
                                    sname = ConnectToSql(sqlServer);
                              }
                              finally
                              {
                                    // Return to the process identity once the SQL call is done, so the
                                    // rest of the request does not run as the caller.
                                    if (imp != null)
                                          imp.Undo();
                              }

                              if (sname != null)
                                    result += "; Sql server user context: " + sname + "\n";
                              else
                                    exception = new SoapException("Cannot get SQL user context", SoapException.ServerFaultCode);
                        }
                  }
                  catch (System.Exception e)
                  {
                        // Assigning before throwing means the finally block throws this same
                        // SoapException again, so the caller gets a server fault carrying the
                        // original exception as its inner exception.
                        throw exception = new SoapException(e.Message, SoapException.ServerFaultCode, e);
                  }
                  finally
                  {
                        // The "Cannot get SQL user context" fault is only created in the try
                        // block, not thrown there; this is where it reaches the caller.
                        if (exception != null)
                              throw exception;
                  }
                  return result;
            }
            private string ConnectToSql(string sqlServer)
            {
                  string user = "";
                  SqlConnection objConn = null;

                  try
                  {
                        // by building the connection string ourselves, we are
                        // forcing use of the ASP.NET user token, and connecting
                        // per that token to the sql server
                        String ConnString = "integrated security=SSPI;initial catalog=KerbS4uDB;" +
                                            "data source=" + sqlServer + ";Connect Timeout=30";

                        // Integrated security authenticates with the thread's current token, which
                        // is the impersonated caller here, so reaching a SQL server on another
                        // machine depends on Kerberos delegation of that token.
                        objConn = new SqlConnection(ConnString);
                        objConn.Open();

                        // stored procedure "GetUserInfo" will return the user name we're
                        // connected as.  Its code is:
                        //CREATE PROCEDURE GetUserInfo
                        //(
                        //      @username        nvarchar(128) OUT
                        //)
                        //AS
                        //      SELECT @username = USER

                        SqlCommand myCommand = new SqlCommand("GetUserInfo", objConn);
                        myCommand.CommandType = CommandType.StoredProcedure;

                        // The size 128 matches the nvarchar(128) OUT parameter of GetUserInfo.
                        SqlParameter parm = new SqlParameter("@username", SqlDbType.NVarChar, 128);
                        parm.Direction = ParameterDirection.Output;
                        parm.Value = user;
                        myCommand.Parameters.Add(parm);
                        myCommand.ExecuteNonQuery();

                        // The output parameter's value is only filled in after ExecuteNonQuery
                        // returns.
                        user = parm.Value.ToString();
                  }
                  catch (Exception e)
                  {
                        throw e;
                  }
                  finally
                  {
                        // Closing in finally releases the connection whether the query succeeded
                        // or threw.
                        if (objConn != null)
                              objConn.Close();
                  }
                  return user;
            }
      }
}
