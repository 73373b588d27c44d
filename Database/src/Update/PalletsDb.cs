/*
 * Writes and removes rows in the Pallets table, each linking a location, a pallet pocket and a
 * tool pocket. Single items are inserted with a parameterized command, lists go through
 * DalFactory.BulkInsert, and one delete removes every link that refers to a pocket on either side.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace Database.Update
{
    public class PalletsDb : IDbUpdater<WcfPallet>, IDbUpdaterBulk<WcfPallet>
    {
        private DbConnection mDbConnection;

        /// <summary>
        /// Constructor for the pallets DB, requires a DB connection.
        /// </summary>
        /// <param name="dbConnection">Connection pased to the DB collection.</param>
        public PalletsDb(DbConnection dbConnection)
        {
            this.mDbConnection = dbConnection;
        }

        /// <summary>
        /// AddParameters supplies the three values whose names match the placeholders in this
        /// INSERT.
        /// </summary>
        public void Add(WcfPallet item)
        {
            using (var command = DalFactory.GetDbCommand("INSERT INTO Pallets\r\n" +
                "            (\r\n" +
                "                LocationID,\r\n" +
                "                PalletPocketID,\r\n" +
                "                ToolPocketID\r\n" +
                "            )\r\n" +
                "            VALUES\r\n" +
                "            (\r\n" +
                "                @locationID,\r\n" +
                 "                @palletPocketID,\r\n" +
                 "                @toolPocketID\r\n" +
                "            )", this.mDbConnection))
            {
                AddParameters(command, item);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The DataTable column names are the Pallets column names, and rows are added in list
        /// order; an empty list passes a table with no rows.
        /// </summary>
        public void Add(List<WcfPallet> items)
        {
            using (var dt = new DataTable())
            {
                dt.Columns.Add("LocationID", typeof(int));
                dt.Columns.Add("PalletPocketID", typeof(int));
                dt.Columns.Add("ToolPocketID", typeof(int));

                for (var x = 0; x < items.Count; x++)
                {
                    dt.Rows.Add(items[x].LocationID, items[x].PalletPocketID, items[x].ToolPocketID);
                }

                DalFactory.BulkInsert(mDbConnection, "Pallets", dt);
            }
        }

        /// <summary>
        /// Parameter names here must stay in step with the INSERT text in Add, since the command
        /// binds by name.
        /// </summary>
        private void AddParameters(DbCommand command, WcfPallet item)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@locationID", SqlDbType.Int, item.LocationID));
            command.Parameters.Add(DalFactory.GetDbParameter("@palletPocketID", SqlDbType.Int, item.PalletPocketID));
            command.Parameters.Add(DalFactory.GetDbParameter("@toolPocketID", SqlDbType.Int, item.ToolPocketID));
        }

        public void DeleteAnyLinkstoPocket(int pocketId)
        {
            using (var command = DalFactory.GetDbCommand("DELETE FROM Pallets WHERE PalletPocketID = @pocketID OR ToolPocketID = @pocketID", 
                this.mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@pocketID", SqlDbType.Int, pocketId));
                command.ExecuteNonQuery();
            }
        }
    }
}
