// Stand-in for the desktop base library on a machine whose runtime has none: an object that can be made read-only
// (images are frozen to be shared between threads); here freezing only records that it was done.
namespace System.Windows
{
    public abstract class Freezable
    {
        public bool CanFreeze => true;

        public bool IsFrozen { get; private set; }

        public void Freeze() => IsFrozen = true;
    }
}
