/*
 * Plain mutable struct of four public floats: x, y, w, h.
 */
namespace VelleLix;

public struct Rect4
{
    public float x;
    public float y;
    public float w;
    public float h;
}
