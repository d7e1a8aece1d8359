/*
 * Plain IMUData holder for an MUID and an AltID, both supplied to the constructor and settable
 * afterwards.
 */
using LANNOLOR.Amelia.DataModule.Interface.Services;

namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    public class FakeData : IMUData
    {
        public FakeData(string muid, int altID)
        {
            MUID = muid;
            AltID = altID;
        }

        public string MUID { get; set; }

        public int AltID { get; set; }
    }
}
