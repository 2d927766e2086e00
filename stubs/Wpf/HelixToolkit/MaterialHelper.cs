// Stand-in for HelixToolkit.Wpf.MaterialHelper: builds a diffuse + specular (+ emissive) material.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MaterialHelper
    {
        public static Material CreateMaterial(Brush diffuse, Brush specular, Brush emissive, double specularPower, double opacity, bool freeze)
        {
            var group = new MaterialGroup();
            if (diffuse != null)
            {
                Brush brush = diffuse;
                if (opacity < 1)
                {
                    brush = diffuse.Clone();
                    brush.Opacity = opacity;
                }
                group.Children.Add(new DiffuseMaterial(brush));
            }
            if (specular != null) group.Children.Add(new SpecularMaterial(specular, specularPower));
            if (emissive != null) group.Children.Add(new EmissiveMaterial(emissive));
            if (freeze) group.Freeze();
            return group;
        }
    }
}
