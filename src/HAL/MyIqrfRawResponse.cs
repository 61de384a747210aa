using System.Linq;

namespace Rentador.HAL
{
    /// <summary>
    /// A DPA response: NADR (2 bytes), PNUM, PCMD, HWPID (2 bytes), ErrN, DpaValue, then PDATA.
    /// </summary>
    public class MyIqrfRawResponse
    {
        public byte[] HWPID { get; }
        public byte[] PDATA { get; }

        public MyIqrfRawResponse(byte[] raw)
        {
            HWPID = raw[4..6];
            PDATA = raw.Skip(8).ToArray();
        }
    }
}
