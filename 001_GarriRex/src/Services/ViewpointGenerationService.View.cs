using Autodesk.Navisworks.Api.Interop.ComApi;

namespace GarriRex.Services
{
    public partial class ViewpointGenerationService
    {
        /// <summary>
        /// The current view, with the hiding, colours and transparency ApplyStep has just set, as a
        /// saved view under the step's name, ready for the run folder's Add or Replace.
        /// </summary>
        private static InwOpView CreateView(InwOpState state, string name)
        {
            var view = (InwOpView)state.ObjectFactory(nwEObjectType.eObjectType_nwOpView);
            view.name = name;
            view.anonview = state.CurrentView.Copy();
            return view;
        }
    }
}
