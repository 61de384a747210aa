/*
 * Wraps SqlLiteRepository so the rest of the program can read and write settings, gateways, nodes,
 * groups and floorplans through one object that holds only a database file path. Each public
 * method builds a fresh repository for that path, makes one matching repository call and returns
 * its result unchanged. No repository outlives a call, so calls can come in any order once the
 * constructor has run. Apart from the query, settings and backup-free paths, each method reads
 * Environment.TickCount before and after the call and writes a debug line with the elapsed
 * milliseconds and the item's name or count.
 */
using System;
using Rentador.Core;
using System.Collections.Generic;
using System.Drawing;

namespace Rentador.Data
{
    public class DbManager
    {
        /// <summary>
        /// The path handed to every repository this class creates; in this class it is only
        /// assigned in the constructor.
        /// </summary>
        string _sqlLiteDbFile;

        /// <summary>
        /// A single logger shared by every method here; each timed method writes one "DB:" debug
        /// line after its repository call returns, so a call that throws logs nothing.
        /// </summary>
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public DbManager(string sqlLiteDbFile)
        {
            // The path is stored as given, with no checks here.
            _sqlLiteDbFile = sqlLiteDbFile;
        }

        public void UpdateDatabase(string query)
        {
            // The query text is passed straight through, and unlike most methods this one is
            // neither timed nor logged.
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.UpdateDatabase(query);
        }

        public Settings LoadSettings()
        {
            // Settings loads and saves are the other calls that are not timed or logged.
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            return repo.LoadSettings();
        }

        public void SaveSettings(Settings settings)
        {
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.SaveSettings(settings);
        }

        public List<Gateway> LoadGateways()
        {
            // TickCount is an int that wraps, but the later subtraction still gives the right
            // interval in unchecked arithmetic. For example, a start of 2147483600 and an end of
            // -2147483596 differ by 100 ms.
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            List<Gateway> gateways = repo.GetGateways();

            // The count is read from the list the repository returned, and that same list goes to
            // the caller.
            logger.Debug($"DB: {gateways.Count} gateways loaded in {Environment.TickCount - ms}ms");
            return gateways;
        }

        public void SaveGatewayBackup(Gateway gateway)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.BackupGateway(gateway);

            // The gateway's Name is read after the repository call, so the log shows the name as
            // it stands once the backup has run.
            logger.Debug($"DB: Gateway '{gateway.Name}' backup saved in {Environment.TickCount - ms}ms");
        }

        public void LoadGatewayBackup(Gateway gateway)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.RestoreGateway(gateway);

            // The name logged here is read after the restore call, so it is whatever Name the
            // gateway has once the repository has finished with it.
            logger.Debug($"DB: Gateway '{gateway.Name}' backup loaded in {Environment.TickCount - ms}ms");
        }

        public void SaveGateway(Gateway gateway)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.SaveGateway(gateway);

            logger.Debug($"DB: Gateway '{gateway.Name}' saved in {Environment.TickCount - ms}ms");
        }

        public void DeleteGateway(Gateway gateway)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.DeleteGateway(gateway);

            // The name is read from the passed object after the delete, so the object must still
            // be usable at that point.
            logger.Debug($"DB: Gateway '{gateway.Name}' deleted in {Environment.TickCount - ms}ms");
        }

        public void SaveNode(Node node)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.SaveNode(node);

            logger.Debug($"DB: Node '{node.Name}' saved in {Environment.TickCount - ms}ms");
        }

        public void DeleteNode(Node node)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.DeleteNode(node);

            logger.Debug($"DB: Node '{node.Name}' deleted in {Environment.TickCount - ms}ms");
        }

        public List<Group> LoadGroups()
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            List<Group> groups = repo.LoadGroups();

            logger.Debug($"DB: {groups.Count} groups loaded in {Environment.TickCount - ms}ms");
            return groups;
        }

        public void SaveGroup(Group group)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.SaveGroup(group);

            logger.Debug($"DB: Group '{group.Name}' saved in {Environment.TickCount - ms}ms");
        }

        /// <summary>
        /// The returned task completes when the save has finished, and the log line is written
        /// then; a failed save leaves its exception in the task.
        /// </summary>
        public async System.Threading.Tasks.Task SaveGroupAsync(Group group)
        {
            // The start tick is taken before the await, so the logged time includes any wait
            // before the continuation resumes.
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            await repo.SaveGroupAsync(group);

            logger.Debug($"DB: Group '{group.Name}' saved in {Environment.TickCount - ms}ms");
        }

        public void DeleteGroup(Group group)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.DeleteGroup(group);

            logger.Debug($"DB: Group '{group.Name}' deleted in {Environment.TickCount - ms}ms");
        }

        public void AddToGroup(Group group, Node node)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.AddToGroup(group, node);

            logger.Debug($"DB: Node '{node.Name}' added into group '{group.Name}' in {Environment.TickCount - ms}ms");
        }

        public void RemoveFromGroup(Group group, Node node)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.RemoveFromGroup(group, node);

            logger.Debug($"DB: Node '{node.Name}' removed from group '{group.Name}' in {Environment.TickCount - ms}ms");
        }

        /// <summary>
        /// This overload, taking a Group, returns a plain list of ids, while the Floorplan overload
        /// returns positions. A literal null argument is ambiguous between the two and will not
        /// compile without a cast.
        /// </summary>
        public List<int> LoadNodeIds(Group group)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            List<int> ids = repo.LoadNodeIds(group);

            // The log uses the returned list's Count, so an empty group logs 0.
            logger.Debug($"DB: {ids.Count} Ids contained in group '{group.Name}' loaded in {Environment.TickCount - ms}ms");
            return ids;
        }

        public List<Floorplan> LoadFloorplans()
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            List<Floorplan> floorplans = repo.LoadFloorplans();

            logger.Debug($"DB: {floorplans.Count} floorplans loaded in {Environment.TickCount - ms}ms");
            return floorplans;
        }

        public void SaveFloorplan(Floorplan floorplan)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.SaveFloorplan(floorplan);

            logger.Debug($"DB: Floorplan {floorplan.Name} saved in {Environment.TickCount - ms}ms");
        }

        public void DeleteFloorplan(Floorplan floorplan)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.DeleteFloorplan(floorplan);

            logger.Debug($"DB: Floorplan {floorplan.Name} deleted in {Environment.TickCount - ms}ms");
        }

        /// <summary>
        /// The NodeLocation and GroupLocation overloads are chosen by the second argument's static
        /// type. Passing a null literal needs a cast to pick one.
        /// </summary>
        public void AddToFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.AddToFloorplan(floorplan, nodeLocation);

            // The log line dereferences nodeLocation.Node. A location without a node therefore
            // throws here after the repository call has already been made.
            logger.Debug($"DB: Node '{nodeLocation.Node.Name}' added into floorplan '{floorplan.Name}' in {Environment.TickCount - ms}ms");
        }

        public void AddToFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.AddToFloorplan(floorplan, groupLocation);

            // The log line dereferences groupLocation.Group in the same way, after the repository
            // call has run.
            logger.Debug($"DB: Group '{groupLocation.Group.Name}' added into floorplan '{floorplan.Name}' in {Environment.TickCount - ms}ms");
        }

        public void RemoveFromFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.RemoveFromFloorplan(floorplan, nodeLocation);

            // Logging here also needs nodeLocation.Node to be set, even though the removal has
            // already been passed to the repository.
            logger.Debug($"DB: Node '{nodeLocation.Node.Name}' removed from floorplan '{floorplan.Name}' in {Environment.TickCount - ms}ms");
        }

        public void RemoveFromFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            repo.RemoveFromFloorplan(floorplan, groupLocation);

            logger.Debug($"DB: Group '{groupLocation.Group.Name}' removed from floorplan '{floorplan.Name}' in {Environment.TickCount - ms}ms");
        }

        /// <summary>
        /// Returns a dictionary keyed by int id with a System.Drawing PointF for each entry, as
        /// read for this floorplan's nodes.
        /// </summary>
        public Dictionary<int, PointF> LoadNodeIds(Floorplan floorplan)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            Dictionary<int, PointF> ids = repo.LoadNodeIds(floorplan);

            logger.Debug($"DB: {ids.Count} node Ids contained in floorplan '{floorplan.Name}' loaded in {Environment.TickCount - ms}ms");
            return ids;
        }

        /// <summary>
        /// This mirrors the node version but asks the repository for the group entries of the
        /// floorplan. The same id-to-PointF shape is returned.
        /// </summary>
        public Dictionary<int, PointF> LoadGroupIds(Floorplan floorplan)
        {
            int ms = Environment.TickCount;
            SqlLiteRepository repo = new SqlLiteRepository(_sqlLiteDbFile);
            Dictionary<int, PointF> ids = repo.LoadGroupIds(floorplan);

            // The count logged is the number of dictionary entries, so each id appears once
            // however the repository built it.
            logger.Debug($"DB: {ids.Count} group Ids contained in floorplan '{floorplan.Name}' loaded in {Environment.TickCount - ms}ms");
            return ids;
        }
    }
}
