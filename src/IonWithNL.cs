using System.Collections.Generic;

namespace MSAmanda.Core
{
    /// <summary>
    /// A fragment ion of m/z Mz; the list holds the m/z of its neutral-loss variants.
    /// </summary>
    public class IonWithNL : List<double>
    {
        public double Mz
        {
            get;
            set;
        }
    }
}
