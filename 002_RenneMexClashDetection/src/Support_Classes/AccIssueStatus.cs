/*
 * Holds the fields of one issue, with its pin and camera data, as plain objects that views can
 * observe. Only Assignee, Title and Status raise PropertyChanged, and only when the new value
 * differs. The other properties are plain auto-properties whose changes are never announced.
 * StatusFamily has no field: each read derives it from Status through AccIssueStatusPolicy, so a
 * Status change also announces StatusFamily. PinCameraState stores the camera that goes with a pin
 * as raw arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using SELTELOR.UI;
using RenneMex.Clash_Detection.Function_Classes;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public class IssueValue : INotifyPropertyChanged
    {
        public string ID { get; set; }
        public string Clash { get; set; }
        public string Zone { get; set; }
        public string Level { get; set; }
        public string filter { get; set; }
        private string _assignee;
        public string Assignee
        {
            get { return _assignee; }
            set { if (_assignee != value) { _assignee = value; OnPropertyChanged("Assignee"); } }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set { if (_title != value) { _title = value; OnPropertyChanged("Title"); } }
        }

        private string _status;
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                    // StatusFamily has no backing field, so views bound to it refresh only because
                    // this second notification is raised along with Status.
                    OnPropertyChanged("StatusFamily");
                }
            }
        }

        public string StatusFamily
        {
            get { return AccIssueStatusPolicy.FamilyForCode(Status).ToString(); }
        }

        public List<string> PermittedStatuses { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no handler attached, nothing is raised.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Guid { get; set; }
        public Guid ClashGuid { get; set; }
        public Guid TestGuid { get; set; }
        public string Location_String { get; set; }
        public string Description { get; set; }
        public List<string> Watchers { get; set; }
        public Guid Viewpoint { get; set; }
        public Point3D PinPosition { get; set; }
        public bool PinIsWorldSpace { get; set; }
        public string PinObjectId { get; set; }
        public string PinExternalId { get; set; }
        public string PinViewable { get; set; }  // e.g., "3d" for 3D viewable
        /// <summary>
        /// A pin counts as present whenever a position is set, whatever the other Pin fields hold;
        /// setting PinPosition to null is what removes it.
        /// </summary>
        public bool HasPin { get { return PinPosition != null; } }
        public PinCameraState PinCamera { get; set; }
        public Newtonsoft.Json.Linq.JToken LinkedDocuments { get; set; }
    }
    public class PinCameraState
    {
        public double[] Eye;              // eye position x,y,z
        public double[] Target;           // target point x,y,z
        public double[] Up;               // camera up direction x,y,z
        public double FovDegrees;         // field of view in degrees
        public double[][] Cutplanes;
        public bool IsWorldSpace;         // true when pin position uses world space
    }
}
