namespace DownFile.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The download runs asynchronously: the process waits for Enter so it can finish.
            DownFile.Download.Main(args[0], args[1], args.Length > 2 ? args[2] : "");
            System.Console.ReadLine();
        }
    }
}
