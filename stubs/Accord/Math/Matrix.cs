// Part of the Accord.NET replacement (stubs/Accord): the static Matrix class; its members are in Matrix.*.cs.
namespace Accord.Math
{
    public static partial class Matrix
    {
    }
}
