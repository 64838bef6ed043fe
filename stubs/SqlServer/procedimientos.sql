-- Stand-in for the databases of Datos (see Servidor.cs): the tables, and each stored procedure
-- that Datos calls stated once as a SQLite statement, its parameters bound by name.
CREATE TABLE IF NOT EXISTS Altas (id INTEGER PRIMARY KEY, nombre TEXT, fecha TEXT);
CREATE TABLE IF NOT EXISTS Grabaciones (idLlamada TEXT, codigoCampana INTEGER, ruta TEXT);
CREATE TABLE IF NOT EXISTS Cargas (id INTEGER PRIMARY KEY, procedimiento TEXT, json TEXT);
CREATE TABLE IF NOT EXISTS Procedimientos (nombre TEXT PRIMARY KEY COLLATE NOCASE, sentencia TEXT);
INSERT OR REPLACE INTO Procedimientos VALUES
('BDD_011.Ventas.InformeAltasBriretix', 'SELECT * FROM Altas'),
('Web.dbo.BuscaGrabaciones', 'SELECT * FROM Grabaciones WHERE idLlamada = @idLlamada AND codigoCampana = @codigoCampana'),
('BDD_049.WebService.CargaWeb', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_049.WebService.CargaWeb'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_049.WebService.CompraAuto', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_049.WebService.CompraAuto'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_049.WebService.SetCreateUpdateMateria_Asegurada', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_049.WebService.SetCreateUpdateMateria_Asegurada'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_049.WebService.SetCreateUpdatePagador_Auto', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_049.WebService.SetCreateUpdatePagador_Auto'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_049.WebService.SetCreateUpdatePlanAuto', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_049.WebService.SetCreateUpdatePlanAuto'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_071.WebService.CargaWebConosur', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_071.WebService.CargaWebConosur'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_085.WebService.CargaWebClub', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_085.WebService.CargaWebClub'', json(@json)) RETURNING CAST(id AS TEXT) AS result'),
('BDD_071.WebService.ActulizaWeb', 'INSERT INTO Cargas (procedimiento, json) VALUES (''BDD_071.WebService.ActulizaWeb'', json(@json)) RETURNING CAST(id AS TEXT) AS result');
