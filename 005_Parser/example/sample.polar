using PolarExample;

namespace Samples
{
    public sealed class Numbers
    {
        // Prints the first Fibonacci numbers and returns the sum of the even ones.
        public static long Main()
        {
            long sum = 0;
            long a = 0;
            var b = 1;
            for (var i = 0; i < static.Count(); i++)
            {
                Host.Print(a);
                if ((a & 1) == 0)
                    sum += a;
                var next = a + b;
                a = b;
                b = next;
            }
            return sum;
        }

        public static long Count(long count = 10)
        {
            return count;
        }
    }
}
