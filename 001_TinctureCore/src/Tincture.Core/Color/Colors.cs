using System.Numerics;
namespace Tincture.Core;
public interface IColorTransform
{
    Vector3 Apply(Vector3 rgb);
}
