// The desktop client's part: dotnet run --project example -- host port user
using System;
using KNmRcocoBD;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args holds host, port and user name, in that order; the port is passed on as a
            // string.
            KNmRcoco servidor = new KNmRcoco();
            servidor.Set_Appserver(args[0], args[1]);
            object vDatos;
            string vError;
            // ProgramLogin returns 1 when it refuses the user, with the reason in vError; the
            // calls below are made only after a successful login.
            if (servidor.ProgramLogin(new object[] { args[2] }, out vDatos, out vError) == 1)
            {
                Console.WriteLine("Login: " + vError);
                return;
            }

            int vRes = servidor.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS clientes (codigo INTEGER, nombre TEXT)" }, out vDatos, out vError);
            Console.WriteLine("EjecutarSQL CREATE: " + vRes + " " + vError);
            // The first element is the SQL and the rest fill @p1 and @p2 in order.
            vRes = servidor.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (@p1, @p2)", 1, "Ana" }, out vDatos, out vError);
            Console.WriteLine("EjecutarSQL INSERT: " + vRes + " " + vError);

            int vErrores;
            object vOwner = null;
            object[] vDelta = { new object[] { 2, "Luis" }, new object[] { 3, "Marta" } };
            // Each inner array is one row for the clientes table, and vErrores counts the rows
            // that failed.
            servidor.AS_ApplyUpdates("clientes", vDelta, -1, out vErrores, ref vOwner);
            Console.WriteLine("AS_ApplyUpdates: " + vErrores + " errores");

            int vFilas;
            object vParams = DBNull.Value;
            // Count -1 asks for every row, and a null CommandText with DBNull params reads the
            // whole table.
            object vRegistros = servidor.AS_GetRecords("clientes", -1, out vFilas, 0, null, ref vParams, ref vOwner);
            Console.WriteLine("AS_GetRecords: " + vFilas + " filas");
            // The result is an array of rows, each an object[] of column values.
            foreach (object[] vFila in (object[])vRegistros)
            {
                Console.WriteLine("  " + string.Join(" | ", vFila));
            }

            Console.WriteLine("AS_GetProviderNames: " + string.Join(", ", (object[])servidor.AS_GetProviderNames()));
            Console.WriteLine("BuscarFechaServidor: " + servidor.BuscarFechaServidor());
            // Dispose closes the channel, and calls made after it fail.
            servidor.Dispose();
        }
    }
}
