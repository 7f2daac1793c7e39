// Does what the COM client does: connect, log in, then a few calls.
// dotnet run --project examples/Client -- HOST PORT USER PASSWORD
using System;
using KAcTiproBD;

using (KAcTipro server = new KAcTipro())
{
    // Host and port come from the first two arguments; with fewer than four arguments the program
    // throws IndexOutOfRangeException at the first one that is missing.
    server.Set_Appserver(args[0], args[1]);
    int login = server.ProgramLogin(new object[] { args[2], args[3] }, out object user, out string error);
    Console.WriteLine("ProgramLogin: " + login + " " + error);
    // A nonzero result ends the program after its error has been printed; only 0 goes on to the
    // calls below.
    if (login != 0)
    {
        return;
    }
    Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());

    // Declared as object so it can be passed by ref, and the call may replace it.
    object parameters = new object[] { "2026", "ACTIVO" };
    object ownerData = null;
    object records = server.AS_GetRecords("dspEmpleados", -1, out int count, 0, "SELECT * FROM EMPLEADOS WHERE ANO = :ANO", ref parameters, ref ownerData);
    Console.WriteLine("AS_GetRecords: " + Show(records));

    int sql = server.EjecutarSQL(new object[] { "UPDATE EMPLEADOS SET ESTADO = 'A'" }, out object rows, out string sqlError);
    Console.WriteLine("EjecutarSQL: " + sql + " " + Show(rows) + sqlError);
}

// Nested arrays print recursively, e.g. {x, {2026, ACTIVO}}, and null prints as an empty string.
static string Show(object value) => value is object[] items ? "{" + string.Join(", ", Array.ConvertAll(items, Show)) + "}" : Convert.ToString(value);
