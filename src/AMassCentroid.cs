namespace MSAmanda.Core
{
    /// <summary>
    /// An MS1 peak of the isolation window; Charge 0 means unknown.
    /// </summary>
    public class AMassCentroid
    {
        public double Position
        {
            get;
            set;
        }

        public int Charge
        {
            get;
            set;
        }

        public double Intensity
        {
            get;
            set;
        }

        public AMassCentroid Clone(int charge)
        {
            return new AMassCentroid { Position = Position, Charge = charge, Intensity = Intensity };
        }
    }
}
