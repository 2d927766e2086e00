// Stand-in for HelixToolkit.Wpf.MeshBuilder: builds triangle meshes of spheres, ellipsoids, cylinders and boxes.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class MeshBuilder
    {
        private readonly bool _normals;
        private readonly bool _textureCoordinates;

        /// <summary>WPF meshes hold no tangents, so <paramref name="calculateTangents"/> adds nothing.</summary>
        public MeshBuilder(bool generateNormals, bool generateTextureCoordinates, bool calculateTangents)
        {
            _normals = generateNormals;
            _textureCoordinates = generateTextureCoordinates;
        }

        public Point3DCollection Positions { get; } = new Point3DCollection();
        /// <summary>
        /// Normals, texture coordinates and triangle indices are private here and reach callers
        /// only through ToMesh, while the library's MeshBuilder exposes them as public properties
        /// beside Positions.
        /// </summary>
        private readonly Vector3DCollection _normalList = new Vector3DCollection();
        private readonly PointCollection _textureList = new PointCollection();
        private readonly Int32Collection _triangleIndices = new Int32Collection();

        public void AddSphere(Point3D center, double radius, int thetaDiv, int phiDiv)
        {
            AddEllipsoid(center, radius, radius, radius, thetaDiv, phiDiv);
        }

        /// <summary>Grid of thetaDiv x phiDiv quads, theta around Z, phi from the +Z pole to the -Z pole.</summary>
        public void AddEllipsoid(Point3D center, double radiusx, double radiusy, double radiusz, int thetaDiv, int phiDiv)
        {
            thetaDiv = Math.Max(3, thetaDiv);
            phiDiv = Math.Max(2, phiDiv);
            int start = Positions.Count;
            for (int i = 0; i <= thetaDiv; i++)
            {
                double theta = 2 * Math.PI * i / thetaDiv;
                for (int j = 0; j <= phiDiv; j++)
                {
                    double phi = Math.PI * j / phiDiv;
                    var dir = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    var normal = new Vector3D(dir.X / radiusx, dir.Y / radiusy, dir.Z / radiusz);
                    AddVertex(new Point3D(center.X + dir.X * radiusx, center.Y + dir.Y * radiusy, center.Z + dir.Z * radiusz),
                        normal, new Point((double)i / thetaDiv, (double)j / phiDiv));
                }
            }
            int rowLength = phiDiv + 1;
            for (int i = 0; i < thetaDiv; i++)
            {
                for (int j = 0; j < phiDiv; j++)
                {
                    int a = start + i * rowLength + j;
                    int b = a + 1;
                    int d = a + rowLength;
                    int c = d + 1;
                    AddTriangle(a, b, c);
                    AddTriangle(a, c, d);
                }
            }
        }

        public void AddCylinder(Point3D p1, Point3D p2, double radius, int thetaDiv, bool cap1 = true, bool cap2 = true)
        {
            Vector3D axis = p2 - p1;
            if (axis.Length <= 0) return;
            axis.Normalize();
            thetaDiv = Math.Max(3, thetaDiv);
            Vector3D u = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            u.Normalize();
            Vector3D v = Vector3D.CrossProduct(axis, u);
            var dirs = new Vector3D[thetaDiv + 1];
            for (int i = 0; i <= thetaDiv; i++)
            {
                double t = 2 * Math.PI * i / thetaDiv;
                dirs[i] = u * Math.Cos(t) + v * Math.Sin(t);
            }

            int side = Positions.Count;
            for (int i = 0; i <= thetaDiv; i++)
            {
                AddVertex(p1 + dirs[i] * radius, dirs[i], new Point((double)i / thetaDiv, 1));
                AddVertex(p2 + dirs[i] * radius, dirs[i], new Point((double)i / thetaDiv, 0));
            }
            for (int i = 0; i < thetaDiv; i++)
            {
                int b0 = side + 2 * i, t0 = b0 + 1, b1 = b0 + 2, t1 = b0 + 3;
                AddTriangle(b0, b1, t1);
                AddTriangle(b0, t1, t0);
            }
            if (cap1) AddCap(p1, -axis, dirs, radius, true);
            if (cap2) AddCap(p2, axis, dirs, radius, false);
        }

        private void AddCap(Point3D center, Vector3D normal, Vector3D[] dirs, double radius, bool reversed)
        {
            int c = Positions.Count;
            AddVertex(center, normal, new Point(0.5, 0.5));
            for (int i = 0; i < dirs.Length; i++)
                AddVertex(center + dirs[i] * radius, normal, new Point(0.5 + dirs[i].X * 0.5, 0.5 + dirs[i].Y * 0.5));
            for (int i = 0; i < dirs.Length - 1; i++)
            {
                if (reversed) AddTriangle(c, c + 2 + i, c + 1 + i);
                else AddTriangle(c, c + 1 + i, c + 2 + i);
            }
        }

        public void AddBox(Point3D center, double xlength, double ylength, double zlength)
        {
            var x = new Vector3D(1, 0, 0);
            var y = new Vector3D(0, 1, 0);
            var z = new Vector3D(0, 0, 1);
            double hx = xlength / 2, hy = ylength / 2, hz = zlength / 2;
            // Each face: outward normal n, in-plane axes a and b with a x b = n.
            AddBoxFace(center, x, hx, y, hy, z, hz);
            AddBoxFace(center, -x, hx, z, hz, y, hy);
            AddBoxFace(center, y, hy, z, hz, x, hx);
            AddBoxFace(center, -y, hy, x, hx, z, hz);
            AddBoxFace(center, z, hz, x, hx, y, hy);
            AddBoxFace(center, -z, hz, y, hy, x, hx);
        }

        private void AddBoxFace(Point3D center, Vector3D n, double dn, Vector3D a, double da, Vector3D b, double db)
        {
            Point3D mid = center + n * dn;
            int s = Positions.Count;
            AddVertex(mid - a * da - b * db, n, new Point(0, 1));
            AddVertex(mid + a * da - b * db, n, new Point(1, 1));
            AddVertex(mid + a * da + b * db, n, new Point(1, 0));
            AddVertex(mid - a * da + b * db, n, new Point(0, 0));
            AddTriangle(s, s + 1, s + 2);
            AddTriangle(s, s + 2, s + 3);
        }

        private void AddVertex(Point3D position, Vector3D normal, Point uv)
        {
            Positions.Add(position);
            if (_normals)
            {
                normal.Normalize();
                _normalList.Add(normal);
            }
            if (_textureCoordinates) _textureList.Add(uv);
        }

        private void AddTriangle(int a, int b, int c)
        {
            _triangleIndices.Add(a);
            _triangleIndices.Add(b);
            _triangleIndices.Add(c);
        }

        public MeshGeometry3D ToMesh(bool freeze = false)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = Positions.Clone(),
                TriangleIndices = _triangleIndices.Clone()
            };
            if (_normals) mesh.Normals = _normalList.Clone();
            if (_textureCoordinates) mesh.TextureCoordinates = _textureList.Clone();
            if (freeze) mesh.Freeze();
            return mesh;
        }
    }
}
