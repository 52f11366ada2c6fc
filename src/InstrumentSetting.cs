namespace MSAmanda.Core
{
    /// <summary>
    /// The fragment ion series and losses an instrument gives; a new one uses b and y ions.
    /// </summary>
    public class InstrumentSetting
    {
        public bool UseAIons
        {
            get;
            set;
        }

        public bool UseBIons
        {
            get;
            set;
        } = true;

        public bool UseCIons
        {
            get;
            set;
        }

        public bool UseXIons
        {
            get;
            set;
        }

        public bool UseYIons
        {
            get;
            set;
        } = true;

        public bool UseZIons
        {
            get;
            set;
        }

        public bool UseWaterLosses
        {
            get;
            set;
        }

        public bool UseAmmoniaLosses
        {
            get;
            set;
        }

        public InstrumentSetting Clone()
        {
            return (InstrumentSetting)MemberwiseClone();
        }
    }
}
