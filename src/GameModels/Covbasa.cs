/*
 * Holds one settable percentage value that starts at 100 on creation.
 */
namespace GameModels
{
    public class Covbasa
    {
		public int Percent { get; set; } = 100;
    }
}
