using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Sytato.Utility.Windows
{
	/// <summary>
	/// Meshes for the animated globe. The sphere puts latitude 0, longitude 0 at (-1, 0, 0), north at +Y
	/// and east at +Z, the same place the globe's marker rotations give.
	/// </summary>
	public static class MeshUtility
	{
		/// <summary>
		/// A unit sphere whose texture coordinates map an equirectangular map: u from longitude -180 to 180,
		/// v from latitude 90 down to -90. Triangles face outward.
		/// </summary>
		public static MeshGeometry3D CreateSphere(int nLatitudeSegments, int nLongitudeSegments)
		{
			MeshGeometry3D mesh = new MeshGeometry3D();
			for (int i = 0; i <= nLatitudeSegments; i++)
			{
				double fLatitude = Math.PI * (0.5 - (double)i / nLatitudeSegments);
				for (int j = 0; j <= nLongitudeSegments; j++)
				{
					double fLongitude = Math.PI * (2.0 * j / nLongitudeSegments - 1);
					Point3D pt = new Point3D(-Math.Cos(fLatitude) * Math.Cos(fLongitude), Math.Sin(fLatitude), Math.Cos(fLatitude) * Math.Sin(fLongitude));
					mesh.Positions.Add(pt);
					mesh.Normals.Add((Vector3D)pt);
					mesh.TextureCoordinates.Add(new Point((double)j / nLongitudeSegments, (double)i / nLatitudeSegments));
				}
			}
			for (int i = 0; i < nLatitudeSegments; i++)
			{
				for (int j = 0; j < nLongitudeSegments; j++)
				{
					// a is the upper left corner of the quad, b the lower left; the pole rows drop their empty triangle.
					int a = i * (nLongitudeSegments + 1) + j, b = a + nLongitudeSegments + 1;
					if (i != nLatitudeSegments - 1)
						AddTriangle(mesh, a, b, b + 1);
					if (i != 0)
						AddTriangle(mesh, a, b + 1, a + 1);
				}
			}
			mesh.Freeze();
			return mesh;
		}

		/// <summary>
		/// A flat regular polygon of radius 1 around the origin in the XY plane. Its front faces -Z, so after
		/// the globe's 90° turn about Y it faces -X, out of the globe toward the camera.
		/// </summary>
		public static MeshGeometry3D CreatePolygon(int nSides)
		{
			MeshGeometry3D mesh = new MeshGeometry3D();
			mesh.Positions.Add(new Point3D(0, 0, 0));
			mesh.Normals.Add(new Vector3D(0, 0, -1));
			for (int i = 0; i < nSides; i++)
			{
				double fAngle = 2 * Math.PI * i / nSides;
				mesh.Positions.Add(new Point3D(Math.Cos(fAngle), Math.Sin(fAngle), 0));
				mesh.Normals.Add(new Vector3D(0, 0, -1));
				AddTriangle(mesh, 0, (i + 1) % nSides + 1, i + 1);
			}
			mesh.Freeze();
			return mesh;
		}

		private static void AddTriangle(MeshGeometry3D mesh, int a, int b, int c)
		{
			mesh.TriangleIndices.Add(a);
			mesh.TriangleIndices.Add(b);
			mesh.TriangleIndices.Add(c);
		}
	}
}
