/*
 * Runs once per invocation: it builds the user table and four permission records in memory, opens
 * the SQLite source, writes the records under transaction 1, reads them back and prints one line
 * per record. It returns 0 after printing the database path and 1 on a wrong argument count; any
 * other failure propagates as an exception once the source is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Model;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.PermissionSource.SQLiteDbSource;

namespace PermissionsExample
{
    /// <summary>
    /// Creates an element permission database in the folder given on the command line,
    /// checks out a few elements for two users, reads them back and prints each element and its owner.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument, the folder, is accepted; none or several print the usage to
            // standard error and exit with code 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PermissionsExample <folder>");
                return 1;
            }

            // CreateDirectory does nothing if the folder already exists, and creates any missing
            // parent folders.
            Directory.CreateDirectory(args[0]);
            string dbPath = Path.Combine(args[0], "ElementPermissions.db");

            UserTable users = new UserTable();
            UserId alice = users.addName(new UserName("alice"));
            UserId bob = users.addName(new UserName("bob"));
            // The print loop indexes this array by an owner's asShort value, so it relies on each
            // id's short value being its name's position here.
            UserName[] names = users.getAllNames();

            // Elements 101 and 103 go to alice, 102 and 104 to bob, all in episode 1.
            List<PermissionRecord> checkedOut = new List<PermissionRecord>();
            for (int i = 1; i <= 4; ++i)
            {
                UserId owner = (i % 2 == 1) ? alice : bob;
                checkedOut.Add(new PermissionRecord(
                    new ElementPermissionId(new GUIDValue(Guid.NewGuid()), new OriginalElementId(100 + i)),
                    new ElementPermissionInfoExt(new EpisodeId(1), owner, owner)));
            }

            ElementPermissionSQLiteDbSource source = new ElementPermissionSQLiteDbSource();
            try
            {
                source.openPermissionSource(dbPath, PermissionsFormatVersion.Version_0_2, SourceOption.CreateNew, false);
                source.writeAllRecords(new TransactionId(1), checkedOut);

                List<PermissionRecord> read = new List<PermissionRecord>();
                source.readAll(read);
                foreach (PermissionRecord record in read)
                {
                    ElementPermissionId id = (ElementPermissionId)record.PermElementId;
                    Console.WriteLine("element {0} ({1}) owned by {2}",
                        id.OriginalElementId.asInteger(), id.GUIDValue, names[record.PermInfo.Owner.asShort()].asString());
                }
            }
            finally
            {
                // Runs even when opening, writing or reading throws, so the source is closed
                // before the exception leaves Main.
                source.closePermissionSource();
            }

            Console.WriteLine("database: " + dbPath);
            return 0;
        }
    }
}
