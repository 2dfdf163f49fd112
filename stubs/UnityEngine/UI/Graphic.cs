// Stand-in for the UnityEngine.UI namespace: src's name tag names it in a using directive but calls none of its members; Graphic, the base of the UI's drawn elements, gives it a type.
namespace UnityEngine.UI
{
    public abstract partial class Graphic : Behaviour
    {
    }
}
