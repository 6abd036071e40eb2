// Stand-in for the programs the launcher starts (the guard's NexusGuard.exe and the game's .exe).
public static class StandInApp
{
    static void Main() => System.Console.WriteLine("Stand-in program started: " + typeof(StandInApp).Assembly.Location);
}
