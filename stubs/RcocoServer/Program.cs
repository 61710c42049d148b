// Stand-in for the application server: a console program that serves IRcocoWcfService on
// 127.0.0.1 at the port given as its argument until it is killed.
using System;
using System.Threading;

namespace RcocoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Servidor servidor = new Servidor(int.Parse(args[0]));
            servidor.Iniciar();
            Console.WriteLine("Escuchando en net.tcp://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
