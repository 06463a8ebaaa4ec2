using TordaVel.Scanner;

namespace TordaVel.Toasters
{
    // SKELETON: the pages issue writes this class for real.
    public class Dismissed
    {
        public static readonly Dismissed Instance = new Dismissed();

        public bool IsDismissed(Driver driver) { return false; }
        public void Dismiss(Driver driver) { }
    }
}
