// Stand-in for the Unity player's host: each program compiles this file in.
public static class UnityHost { public static int Main(string[] args) { return UnityEngine.StandInPlayer.Run(args); } }
