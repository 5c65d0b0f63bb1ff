/*
 * An HTTP handler for the loader's callback URL. After a random delay it decrypts the query value
 * into a virtual path, loads that user control into a new Page, and executes the page. The
 * rendered markup is written as the response. When the parameter is missing, or any step throws,
 * nothing is written.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Text;
using System.IO;
using System.Threading;

namespace ControlLoading
{
    internal class IncrementalLoaderHandler : IHttpHandler
    {
        private StringBuilder _controlBuilder;
        private StringWriter _controlWriter;
        private HtmlTextWriter _htmlWriter;

        public void ProcessRequest(HttpContext context)
        {
            Random rnd = new Random();
            // The upper bound of Next is exclusive, so the delay is 500 to 2999 ms.
            int sleepTime = rnd.Next(500, 3000);           

            System.Threading.Thread.Sleep(sleepTime);

           if(context.Request.QueryString[IncrementalLoader.ControlQuery] != null)
            {
               try
               {
                   Page page = new Page();

                   // Tokens that were altered or made under other keys throw here, and the empty
                   // catch below absorbs the exception.
                   string pageUrlWithControl = Utility.DecryptString(context.Request.QueryString[IncrementalLoader.ControlQuery]);

                   UserControl userControl = (UserControl)page.LoadControl(pageUrlWithControl);

                   page.Controls.Add(userControl);

                   StringWriter sw = new StringWriter();

                   // Passing false means the current request's query string and form are not
                   // carried into the executed page.
                   context.Server.Execute(page, sw, false);

                   // Anything already buffered is cleared so that only the control's markup is
                   // sent.
                   context.Response.Clear();
                   context.Response.Write(sw.ToString());
               }
               catch
               {
               }
            }
        }

        /// <summary>
        /// Renders each direct child except ScriptManager into _controlBuilder.
        /// </summary>
        protected void RenderForm(HtmlTextWriter writer, Control control)
        {
            _controlBuilder = new StringBuilder();
            _controlWriter = new StringWriter(_controlBuilder);
            _htmlWriter = new HtmlTextWriter(_controlWriter);

            foreach (Control c in control.Controls)
            {
                if (!(c is System.Web.UI.ScriptManager))
                {
                    c.RenderControl(_htmlWriter);
                }
            }
        }

        /// <summary>
        /// Returning true lets ASP.NET reuse a single instance, including its fields, across
        /// requests.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
    }
}
