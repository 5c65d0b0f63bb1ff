/*
 * A server control that shows a loading area and then fills a content area from a callback
 * request, with a hidden fault area also in place. OnInit registers the embedded script include.
 * CreateChildControls builds a host panel holding the loading, content and fault panels and fills
 * two of them from the templates. It then registers a startup script that calls the client
 * LoadContent function with the callback URL and the three panels' client IDs. The callback URL
 * carries ResourceToLoad, resolved and encrypted by Utility, under the query key that
 * IncrementalLoaderHandler reads. OnPreRender requires a ScriptManager and stores it, and Render
 * then uses it, so these two steps must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Collections;
using System.ComponentModel.Design;
using System.ComponentModel;
using System.Security.Permissions;
using System.Configuration;

[assembly: WebResource("ControlLoading.IncrementalLoader.js", "text/javascript")]

namespace ControlLoading
{
    /// <summary>
    /// ParseChildren(true) together with PersistChildren(false) makes the inner markup elements
    /// bind to the template properties rather than becoming child controls.
    /// </summary>
    [ParseChildren(true)]
    [DesignerAttribute(typeof(ControlLoading.IncrementalLoaderDesigner), typeof(IDesigner))]
    [ToolboxData("<{0}:IncrementalLoader runat=\"server\"><LoadingTemplate></LoadingTemplate>" +
              "<FaultTemplate></FaultTemplate></{0}:IncrementalLoader>")]
    [AspNetHostingPermission(SecurityAction.Demand,
        Level = AspNetHostingPermissionLevel.Minimal)]
    [PersistChildren(false)]
    public class IncrementalLoader : CompositeControl, IScriptControl
    {
        /// <summary>
        /// The same key is written into the callback URL by GetCallbackPath and read back by
        /// IncrementalLoaderHandler, so both sides must use this constant.
        /// </summary>
        internal const string ControlQuery = "c";

        private ITemplate _loadingTemplate;
        private ITemplate _faultTemplate;
        private Control _loadingContainerControl;
        private Control _faultContainerControl;
        private string _resourceToLoad;

        private ScriptManager _scriptManager;
        private Panel _loadingPanel;
        private Panel _contentPanel;
        private Panel _faultPanel;
        private Panel _hostPanel = new Panel();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The fixed key means only the first loader on a page registers the include, and every
            // loader on the page shares that one script.
            if (!Page.ClientScript.IsClientScriptIncludeRegistered("__IncrementalLoaderScript"))
            {
                string scriptUrl = Page.ClientScript.GetWebResourceUrl(this.GetType(), "ControlLoading.IncrementalLoader.js");
                Page.ClientScript.RegisterClientScriptInclude(this.GetType(), "__IncrementalLoaderScript", scriptUrl);
            }
        }


        protected override void CreateChildControls()
        {
            // Child panels take their client IDs under this naming container, so a fixed ID keeps
            // the IDs passed to LoadContent predictable.
            if (ID == null) ID = "__customdialog";

            _hostPanel.ID = "incrementalHostPanel";
            Controls.Add(_hostPanel);

            _loadingPanel = new Panel();
            _loadingPanel.ID = "loadingPanel";

            _contentPanel = new Panel();
            _contentPanel.ID = "contentPanel";

            _faultPanel = new Panel();
            _faultPanel.ID = "faultPanel";
            // The fault panel starts hidden through an inline style, so the first render shows
            // only the loading and content panels.
            _faultPanel.Attributes.Add("style", "display: none; ");

            _hostPanel.Controls.Add(_loadingPanel);
            _hostPanel.Controls.Add(_contentPanel);
            _hostPanel.Controls.Add(_faultPanel);

            _loadingContainerControl = new Control();
            _faultContainerControl = new Control();

            LoadTemplate(LoadingTemplate, _loadingContainerControl, _loadingPanel);

            LoadTemplate(FaultTemplate, _faultContainerControl, _faultPanel);

            // At design time no startup script is registered, so the designer renders only the
            // markup.
            if (!DesignMode) RegisterClientScript();
        }

        /// <summary>
        /// A given template is instantiated into the bare container. Without one, an empty literal
        /// goes into the panel instead. The container is added to the panel in both cases.
        /// </summary>
        private void LoadTemplate(ITemplate template, Control containerControl, Control parentControl)
        {
            if (template != null)
            {
                template.InstantiateIn(containerControl);
            }
            else
            {
                parentControl.Controls.Add(new LiteralControl());
            }
            parentControl.Controls.Add(containerControl);
        }

        /// <summary>
        /// The registration key is built from the content panel's ClientID, so each loader gets its
        /// own startup script, and a repeated registration for the same loader is ignored.
        /// </summary>
        private void RegisterClientScript()
        {           
            StringBuilder sb = new StringBuilder("<script type=\"text/javascript\">\r\n");
            sb.Append(RenderLoadScript() + "\r\n");
            sb.Append("</script>\r\n");
            Page.ClientScript.RegisterStartupScript(GetType(), _contentPanel.ClientID + "LoadingScript", sb.ToString());
        }

        /// <summary>
        /// This throws when the page has no ScriptManager. It must run before Render, which
        /// dereferences _scriptManager.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (!DesignMode)
            {
                // Test for ScriptManager and register if it exists
                _scriptManager = ScriptManager.GetCurrent(Page);

                if (_scriptManager != null)
                    _scriptManager.RegisterScriptControl<IncrementalLoader>(this);
                else
                    throw new HttpException("The incremental loader control requires a ScriptManager on the current page.");
            }

            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!DesignMode)            
                _scriptManager.RegisterScriptDescriptors(this);            

            base.Render(writer);
        }

        #region methods
        /// <summary>
        /// For example, this yields LoadContent('/site/Default.ashx?c=...', contentId, loadingId,
        /// faultId);. Only the path is JavaScript-encoded, and the client IDs are inserted as they
        /// are.
        /// </summary>
        public string RenderLoadScript()
        {
            return "LoadContent('" + HttpUtility.JavaScriptStringEncode(GetCallbackPath()) + "', '" + _contentPanel.ClientID + "', '" + _loadingPanel.ClientID + "', '" + _faultPanel.ClientID + "');";
        }

        /// <summary>
        /// With Request.Path "/site/Default.aspx" and a configured extension ".ashx", the path
        /// becomes "/site/Default.ashx?c=&lt;token&gt;". Every ".aspx" in the path is replaced. The
        /// token is URL-encoded because Base64 output can contain '+', '/' and '='.
        /// </summary>
        public string GetCallbackPath()
        {
            string path = this.Page.Request.Path;

            if (!string.IsNullOrEmpty(path))
            {
                path = path.Replace(".aspx", HandlerExtension);
            }
            string resourceUrl = Page.ResolveUrl(ResourceToLoad);
            string encryptedUrl = Utility.EncryptString(resourceUrl);
            path = path + "?" + ControlQuery + "=" + HttpUtility.UrlEncode(encryptedUrl);

            return path;
        }
        #endregion

        #region properties
        /// <summary>
        /// The configuration section is read on each access, and an HttpException is thrown when it
        /// is absent.
        /// </summary>
        private string HandlerExtension
        {
            get
            {
                IncrementalLoaderConfig incrementalConfig = (IncrementalLoaderConfig)ConfigurationManager.GetSection("IncrementalLoaderSettings");
                if (incrementalConfig == null)
                {
                    throw new HttpException("IncrementalHandlerConfig settings are not configured");
                }
                return incrementalConfig.Handler.Extension;
            }
        }

        public string ResourceToLoad
        {
            get { return _resourceToLoad; }
            set { _resourceToLoad = value; }
        }

        #endregion

        protected override HtmlTextWriterTag TagKey
        {
            get
            {
                return HtmlTextWriterTag.Div;
            }
        }

        /// <summary>
        /// The designer calls this so that the panels and templates exist before it renders
        /// design-time HTML.
        /// </summary>
        internal void GetDesignTimeHtml()
        {
            this.EnsureChildControls();
        }

        #region Templates
        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public virtual ITemplate LoadingTemplate
        {
            get { return _loadingTemplate; }
            set { _loadingTemplate = value; }
        }

        [Browsable(false)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public virtual ITemplate FaultTemplate
        {
            get { return _faultTemplate; }
            set { _faultTemplate = value; }
        }
        #endregion

        #region IScriptControl Members

        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            return null;
        }

        #endregion

        #region IScriptControl Members


        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            return null;
        }

        #endregion
    }
}
