/*
 * Declares a byte-level port that opens with a result, reads and writes single bytes or counted
 * buffers, and has timeout and read-cache settings.
 */
using RALVEREL.DataStructs;

namespace RALVEREL.Port
{
    public interface IPort
    {
        bool    isOpen      { get; }
        ResultUser Open();
        void    Close();

        int     Read(out byte data);
        int     Read(byte[] data, int count);

        bool    Write(byte data);
        bool    Write(byte[] data, int count);

        string IDFromManager {get;} 

        //Properties
        uint WriteTimeout { get; set; }
        uint ReadTimeout  { get; set; }
        uint ReadCacheCapacity { get; set; }

    }
}
