// Starts the SQL Server stand-in (see Servidor.cs): dotnet run --project stubs/SqlServer -- <port> <sqlite file>
int puerto = new SqlServer.Servidor(args[1]).Iniciar(int.Parse(args[0]));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{puerto}");
await Task.Delay(Timeout.Infinite);
