namespace Lib
{
    public class Calc
    {
        public int Add(int a, int b)
        {
            int unused;
            return a + b;
        }

        public void NeverCalled()
        {
        }

#if NETSTANDARD2_0
        public int Legacy() { int legacyOnly; return 0; }
#endif
    }
}
