/*
 * Carries the camera values (type, distance, field of view, height, tilt) stored with a drawing
 * element, plus two preset factories.
 */
using System;

namespace Once.VideoAnalyser.Database.db
{
    /**
     *  defines some camera properties for 2D and 3D view
     */
    public class DBCameraInfo
    {
        public int Type { get; set; }
        public double Distance { get; set; }
        public double FieldOfView { get; set; }
        public double Height { get; set; }
        public double TiltAngle { get; set; }

        /// <summary>
        /// Each read of Default3D or Default2D builds a new instance, so a caller may change the
        /// returned object without altering the preset.
        /// </summary>
        public static DBCameraInfo Default3D { get { return new DBCameraInfo(type: 0, distance: 50, height: 20, fieldOfView: 50, tiltAngle: 0); } }

        public static DBCameraInfo Default2D { get { return new DBCameraInfo(type: 1, distance: 25, height: 200, fieldOfView: 50, tiltAngle: 0); } }

        public DBCameraInfo(int type, double distance, double height, double fieldOfView, double tiltAngle)
        {
            Type = type;
            Distance = distance;
            Height = height;
            FieldOfView = fieldOfView;
            TiltAngle = tiltAngle;
        }
    }
}
