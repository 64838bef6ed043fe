// Loads the JSON text given as argument through Metodos.CargaWeb and prints the result, or null.
System.Console.WriteLine(new Datos.Metodos().CargaWeb(args[0]) ?? "null");
