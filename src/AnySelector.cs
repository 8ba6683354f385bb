/*
 * Declares an empty public class with no fields or methods.
 */
namespace IconCtrl
{
    public class AnySelector
    {
    }
}
