// Stands in for the TLx493D sensor board: starts the board on stdin/stdout.
// Usage: TLx493DBoard.exe [--type TLV_A1B6|TLE_A2B6|TLE_W2B6|TLI_W2BW] [--fw 1.4.2[-suffix]]
using System;

namespace TLx493DBoard
{
    class Program
    {
        static int Main(string[] args)
        {
            Board.SensorType type = Board.SensorType.TLI_W2BW;
            string firmware = "1.4.2";
            Board board;
            try
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    if (args[i] == "--type")
                        type = (Board.SensorType)Enum.Parse(typeof(Board.SensorType), args[i + 1]);
                    else if (args[i] == "--fw")
                        firmware = args[i + 1];
                    else
                        throw new ArgumentException(args[i]);
                }
                board = new Board(type, firmware);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Console.Error.WriteLine("TLx493DBoard: " + e.Message);
                Console.Error.WriteLine("usage: TLx493DBoard.exe [--type TLV_A1B6|TLE_A2B6|TLE_W2B6|TLI_W2BW] [--fw 1.4.2[-suffix]]");
                return 2;
            }
            board.run();
            return 0;
        }
    }
}
