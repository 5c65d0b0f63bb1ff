/*
 * A design-time designer for IncrementalLoader. It turns on template editing, exposes
 * LoadingTemplate as an editable template group, and wraps the control's rendered HTML in a
 * bordered div so it is visible on the design surface.
 */
using System.Web.UI.Design;
using System.ComponentModel;

namespace ControlLoading
{
    public class IncrementalLoaderDesigner : ControlDesigner
    {
        private TemplateGroupCollection _templateCollection = null;

        public IncrementalLoaderDesigner()
            : base()
        {

        }

        public override void Initialize(IComponent component)
        {
            base.Initialize(component);
            // The designer shows template editing only when this flag is set.
            this.SetViewFlags(ViewFlags.TemplateEditing, true);
        }

        public override string GetDesignTimeHtml()
        {
            IncrementalLoader incrementalLoader = (IncrementalLoader)this.Component;
            // Child controls must be built first, otherwise the base rendering would have no
            // panels or template content to show.
            incrementalLoader.GetDesignTimeHtml();
            return "<div style='border: solid black 1px; padding: 15px;'>" + base.GetDesignTimeHtml() + "</div>";
        }

        public override TemplateGroupCollection TemplateGroups
        {
            get
            {

                // The group list is built on first access and cached. It extends the base
                // collection with a single group for LoadingTemplate.
                if (_templateCollection == null)
                {
                    _templateCollection = base.TemplateGroups;

                    TemplateGroup templateGroup;
                    TemplateDefinition templateDef;

                    IncrementalLoader incrementalLoader = (IncrementalLoader)this.Component;

                    templateGroup = new TemplateGroup("LoadingTemplate");
                    // The final true limits the template to server controls.
                    templateDef = new TemplateDefinition(this, "LoadingTemplate", incrementalLoader, "LoadingTemplate", true);
                    templateGroup.AddTemplateDefinition(templateDef);

                    _templateCollection.Add(templateGroup);
                }

                return _templateCollection;
            }
        }
    }
}
