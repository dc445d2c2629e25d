/*
 * Stores one drawing element as plain metadata plus a string-keyed Properties dictionary that
 * keeps values in storage-friendly shapes. Points are double[] {X, Y}, point lists are
 * List<double[]>, point-vector lists are four-element double[] rows, and colours are byte[] {A, R,
 * G, B}. Each setter writes one of these shapes and the matching getter casts it back. A key must
 * therefore be read with the getter that matches the setter that wrote it, or the cast throws.
 * CreateDeepCopy keeps the Id on request and otherwise renews it; Clone always renews it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using SkiaSharp;

namespace Once.VideoAnalyser.Database.db
{
    public class DBDrawingElement : ICloneable
    {
        public string Id { get; set; } // UUID
        public string Type { get; set; }
        public double DrawingTimeStart { get; set; }
        public double DrawingTimeEnd { get; set; }
        public bool IsSymbolDynamic { get; set; }
        public bool IsChromaKeyOn { get; set; }
        public DBCameraInfo CameraInfo { get; set; }

        // store all necessary properties for a specified element
        public IDictionary<string, object> Properties { get; protected set; } = new Dictionary<string, object>();

        public DBDrawingElement() { Id = Guid.NewGuid().ToString(); }

        public static DBDrawingElement CreateNew() { return new DBDrawingElement(); }
        
        /// <summary>
        /// Builds a new element with a fresh Id unless copyId is true. CameraInfo is rebuilt field
        /// by field, so original.CameraInfo must not be null. Properties gets a new dictionary that
        /// holds the same value objects, so array and list values are shared with the original.
        /// </summary>
        public static DBDrawingElement CreateDeepCopy(DBDrawingElement original, bool copyId = false) {
            var copy = DBDrawingElement.CreateNew();
            if (copyId)
            {
                copy.Id = original.Id;
            }
            copy.Type = original.Type;
            copy.DrawingTimeStart = original.DrawingTimeStart;
            copy.DrawingTimeEnd = original.DrawingTimeEnd;
            copy.IsChromaKeyOn = original.IsChromaKeyOn;
            copy.IsSymbolDynamic = original.IsSymbolDynamic;
            copy.CameraInfo = new DBCameraInfo(
                original.CameraInfo.Type ,
                original.CameraInfo.Distance, 
                original.CameraInfo.Height, 
                original.CameraInfo.FieldOfView, 
                original.CameraInfo.TiltAngle
            );
            foreach (var prop in original.Properties)
            {
                copy.Properties.Add(prop.Key, prop.Value);
            }
            return copy;
        }

        public T GetValueOrDefault<T>(string name) {
            // A missing key gives default(T). A present value is cast directly to T, so the stored
            // shape must match T.
            if (Properties == null || !Properties.TryGetValue(name, out object value)) {
                return default(T);
            }
            return (T)value;
        }

            
        public IEnumerable<SKPoint> GetPointsOrDefaults(string name)
        {
            if (Properties == null || !Properties.TryGetValue(name, out object value))
            {
                // A missing key gives an empty sequence. A present value must be the
                // List<double[]> written by SetPoints, and each row is read as (X, Y).
                return Array.Empty<SKPoint>();
            }            
            return ((List<double[]>)value).ConvertAll(element => {return new SKPoint((float)element[0], (float)element[1]);});
        }


        public IEnumerable<Tuple<SKPoint, Vector>> GetPointVectorsOrDefaults(string name)
        {
            if (Properties == null || !Properties.TryGetValue(name, out object value))
            {
                // Unlike GetPointsOrDefaults, a missing key here gives null rather than an empty
                // sequence, so callers must check for null.
                return null;
            }            
            // Each row written by SetPointVectors is read as a point from entries 0 and 1 and an
            // Avalonia Vector from entries 2 and 3.
            return ((List<double[]>)value).ConvertAll(element => {return new Tuple<SKPoint, Vector>(new SKPoint((float)element[0], (float)element[1]), new Vector(element[2], element[3]));});
        }

        public SKPoint GetPointOrDefault(string name) {
            if (Properties == null || !Properties.TryGetValue(name, out object value)) {
                return default(SKPoint);
            }
            // The doubles written by SetPoint are narrowed back to float for SKPoint.
            double[] coords = (double[])value;
            return new SKPoint((float)coords[0], (float)coords[1]);
        }   

        public SKColor GetColorOrDefault(string name) {
            if (Properties == null || !Properties.TryGetValue(name, out object value)) {
                return default(SKColor);

            }
            byte[] colors = (byte[])value;
            // The stored order is alpha, red, green, blue, but the SKColor constructor takes red,
            // green, blue, alpha. For example, stored {128, 255, 0, 0} gives red 255 at alpha 128.
            return new SKColor(colors[1], colors[2], colors[3], colors[0]);
        }

        /// <summary>
        /// Overwrites an existing key or adds a new one. The value is stored as given, so the
        /// caller must pick the shape the matching getter expects.
        /// </summary>
        public void SetValue<T>(string name, T value) {
            if (Properties == null) { 
                throw new ArgumentException("Element properties cannot be null.");
            }
            
            if (Properties.ContainsKey(name))
            {
                Properties[name] = value;
            }
            else
            {
                Properties.Add(name, value);
            }
        }

        public void SetPoint(string name, SKPoint value) {
            if (Properties == null) { 
                throw new ArgumentException("Element properties cannot be null.");
            }
            
            if (Properties.ContainsKey(name))
            {
                // store it the database compatible as double[]
                Properties[name] = new double[]{value.X, value.Y};
            }
            else
            {
                // store it the database compatible as double[]
                Properties.Add(name, new double[]{value.X, value.Y});
            }
        }

        public void SetColor(string name, SKColor value) {
            if (Properties == null) { 
                throw new ArgumentException("Element properties cannot be null.");
            }

            // A, R, G, B is the byte order that GetColorOrDefault reads back.
            byte[] matrix = new byte[] { value.Alpha, value.Red, value.Green, value.Blue };
            
            if (Properties.ContainsKey(name))
            {
                Properties[name] = matrix;
            }
            else
            {
                Properties.Add(name, matrix);
            }
        }

        public void SetPoints(string name, IEnumerable<SKPoint> points) {
            if (Properties == null) { 
                throw new ArgumentException("Element properties cannot be null.");
            }

            // store it the database compatible
            List<double[]> coords = new List<double[]>();
            // A null points argument stores an empty list rather than removing the key.
            if (points != null)
            {
                foreach (var element in points) {
                    // store it the database compatible as double[]
                    double[] matrix = new double[]{element.X, element.Y};
                    coords.Add(matrix);
                }
            }
            
            if (Properties.ContainsKey(name))
            {
                Properties[name] = coords;
            }
            else
            {
                Properties.Add(name, coords);
            }
        }


        public void SetPointVectors(string name, IEnumerable<Tuple<SKPoint, Vector>> pointVectors) {
            if (Properties == null) { 
                throw new ArgumentException("Element properties cannot be null.");
            }

            // store it the database compatible
            List<double[]> coords = new List<double[]>();
            // Each tuple becomes one row {point X, point Y, vector X, vector Y}; a null argument
            // stores an empty list.
            if (pointVectors != null)
            {
                foreach (var element in pointVectors) {
                    // store it the database compatible as double[]
                    coords.Add(new double[]{element.Item1.X, element.Item1.Y, element.Item2.X,  element.Item2.Y});
                }
            }
            
            if (Properties.ContainsKey(name))
            {
                Properties[name] = coords;
            }
            else
            {
                Properties.Add(name, coords);
            }
        }

        public object Clone() 
        {
            // MemberwiseClone shares CameraInfo with the original. Only Id and Properties are
            // replaced, and the new dictionary still holds the same value objects.
            var copy = this.MemberwiseClone() as DBDrawingElement;
            copy.Id = Guid.NewGuid().ToString(); // has a new identitiy
            copy.Properties = new Dictionary<string, object>(this.Properties);
            return copy;
        }

        // this is a workaround because in runtime a concrete object of
        // a ballontouch become this Object Type and do loss the real type beyond the Scope
        public void SetProperties(Dictionary<string, object> properties){
            // Copies the given entries into a new dictionary, so later changes to the caller's
            // dictionary do not reach this element.
            Properties = new Dictionary<string, object>(properties);
        }
    }
}
