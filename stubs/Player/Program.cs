// Engine stand-in (stubs/): the player executable; runs the game assembly in the headless loop, reading commands from standard input.
namespace Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return UnityEngine.HeadlessPlayer.Run(args, System.Console.In, typeof(AirFight.GameManager).Assembly);
        }
    }
}
