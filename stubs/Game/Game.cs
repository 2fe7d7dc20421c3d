// Stand-in for World of Dorteria.exe, the game, which is not rebuilt here. It does only what the
// launcher can see of a game: it notes each start in played.log in its working folder, and it makes
// the folder of a character, as the game does when the player logs in with one.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.AppendAllText("played.log", AppDomain.CurrentDomain.BaseDirectory + " " + string.Join(" ", args) + Environment.NewLine);
        Directory.CreateDirectory(Path.Combine("WTF", "Account", "PLAYER", "Dorteria", "Hero"));
    }
}
