// The start: registers the scenes, boots the game as the Unity player would, loads the title
// menu and hands the typed commands of stdin to the host.
using System;
using StandIn;

public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        Host.ScreenReport += Report.Write;
        Host.Boot(typeof(GameManager).Assembly);
        Host.Load(Scenes.MainMenu);
        Console.WriteLine("Ready. Commands: press MAP/ACTION, hold MAP/ACTION X Y SECONDS, key NAME, click NAME, wait SECONDS, screen, quit");
        Host.Run(Console.In, Console.Out);
    }
}
