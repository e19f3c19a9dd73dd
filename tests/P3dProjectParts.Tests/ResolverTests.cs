/*
 * Tests for how the piping project handles nozzle tags in tag suggestions and in synchronization
 * conflicts. Suggest raises an eGenerateTagSuggestion event through the DataLinksManager and reads
 * back the candidate tag left in it. AssetOwnership rows link a nozzle to an owner row id, and
 * that id is what gets appended to an owned nozzle's tag. The local workspace resolver is driven
 * through StartResolving, Resolve, MakeRegistryTag, DoneResolving and Cleanup, in that order. The
 * drawing blob merge resolver is driven through Start, Resolve and End.
 */
using System;
using System.IO;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.SyncExtension;
using Xunit;

namespace Autodesk.ProcessPower.P3dProjectParts.Tests
{
    public class ResolverTests
    {
        /// <summary>
        /// The event names the PnPTagRegistry registry, the table, the Tag field, the current value
        /// N-1 and the row id. Handlers fill CandidateTagValue, which stays null when no suggestion
        /// applies.
        /// </summary>
        private static string Suggest(PipingProject project, string table, int rowId)
        {
            TagRegistryEventArgs e = new TagRegistryEventArgs(TagRegistryAction.eGenerateTagSuggestion, "PnPTagRegistry", table, "Tag", "N-1", rowId);
            project.DataLinksManager.RaiseTagRegistryEvent(e);
            return e.CandidateTagValue;
        }

        [Fact]
        public void OwnedNozzleGetsATagSuggestionFromItsOwner()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPDatabase db = project.DataLinksManager.GetPnPDatabase();
                int owned = TestHost.AddRow(db, "Nozzle", "Tag", "N-1");
                int loose = TestHost.AddRow(db, "Nozzle", "Tag", "N-1");
                int pipe = TestHost.AddRow(db, "Pipe", "Spec", "CS150");
                TestHost.AddRow(db, "AssetOwnership", "Owner", pipe, "Owned", owned);
                project = host.Reopen(project);

                // The owned nozzle gets its tag plus _ and the owner's row id. The unowned nozzle,
                // and the same row id asked for under Pipe, get no suggestion.
                Assert.Equal("N-1_" + pipe, Suggest(project, "Nozzle", owned));
                Assert.Null(Suggest(project, "Nozzle", loose));
                Assert.Null(Suggest(project, "Pipe", owned));
            }
        }

        [Fact]
        public void LocalWorkspaceResolverMakesNozzleTagsUniqueAndResolvesServerLineGroups()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPDatabase db = project.DataLinksManager.GetPnPDatabase();
                int owned = TestHost.AddRow(db, "Nozzle", "Tag", "N-1");
                int loose = TestHost.AddRow(db, "Nozzle", "Tag", "N-2");
                // The owner id 77 is the number that appears in the expected tag N-1_77.
                TestHost.AddRow(db, "AssetOwnership", "Owner", 77, "Owned", owned);
                PnPSyncDirectFilteredConflictResolver resolver = project.LocalWorkspaceConflictResolver;
                Assert.IsType<PipingLocalWorkspaceConflictResolver>(resolver);

                // Both conflicts are server additions, one for a P3dLineGroup row and one for a
                // Pipe row. After resolving, only the line group is marked resolved.
                PnPSyncConflicts conflicts = new PnPSyncConflicts
                {
                    new PnPSyncConflict(PnPSyncObjectType.TableItem, PnPSyncConflictType.AddedOnServer, null, new PnPSyncDbId("P3dLineGroup", 5), null, null),
                    new PnPSyncConflict(PnPSyncObjectType.TableItem, PnPSyncConflictType.AddedOnServer, null, new PnPSyncDbId("Pipe", 6), null, null)
                };
                Assert.True(resolver.StartResolving(conflicts));
                foreach (PnPSyncConflict conflict in conflicts)
                    resolver.Resolve(conflict);
                // An owned nozzle's tag gets the owner suffix, an unowned nozzle's tag gets a
                // trailing ?, and a tag from another table comes back unchanged.
                Assert.Equal("N-1_77", resolver.MakeRegistryTag(owned, "Nozzle", "N-1"));
                Assert.Equal("N-2?", resolver.MakeRegistryTag(loose, "Nozzle", "N-2"));
                Assert.Equal("P-1", resolver.MakeRegistryTag(owned, "Pipe", "P-1"));
                resolver.DoneResolving(conflicts, false);
                resolver.Cleanup();
                Assert.True(conflicts[0].Resolved);
                Assert.False(conflicts[1].Resolved);
            }
        }

        [Fact]
        public void DrawingMergeInsertsTaggedNozzlesUntaggedAndTagsThemAtTheEnd()
        {
            using (TestHost host = new TestHost())
            {
                PipingProject project = host.CreatePiping();
                PnPDatabase server = project.DataLinksManager.GetPnPDatabase();
                // A second database loaded from the Piping template acts as the client side, while
                // the project's own database is the server.
                PnPDatabase client = PnPDatabase.Load(Path.Combine(AppContext.BaseDirectory, "Templates", "Piping", "Piping.dcf"));
                PnPSyncItemProvider clientItems = new PnPSyncItemProvider(client), serverItems = new PnPSyncItemProvider(server);
                // Each call adds a row with the given tag to the client database and returns an
                // AddedOnClient conflict that points at it.
                Func<string, string, PnPSyncConflict> added = (table, tag) => new PnPSyncConflict(PnPSyncObjectType.TableItem, PnPSyncConflictType.AddedOnClient,
                    new PnPSyncDbId(table, TestHost.AddRow(client, table, "Tag", tag)), null, clientItems, serverItems);
                // Three nozzles are added: one with a plain tag, one whose tag ends in ?, and one
                // with no tag.
                PnPSyncConflict tagged = added("Nozzle", "N-1"), unsure = added("Nozzle", "N-2?"), empty = added("Nozzle", null);
                PnPSyncConflict lineGroup = new PnPSyncConflict(PnPSyncObjectType.TableItem, PnPSyncConflictType.AddedOnServer, null, new PnPSyncDbId("P3dLineGroup", 9), clientItems, serverItems);

                DrawingBlobMergeConflictResolver resolver = project.DataLinksManager.ConflictResolver;
                resolver.Start();
                foreach (PnPSyncConflict conflict in new[] { tagged, unsure, empty, lineGroup })
                    resolver.Resolve(conflict);
                // While resolving is under way, the server row made for the tagged nozzle has an
                // empty Tag. Only End writes N-1 into it.
                PnPRow inserted = server.GetRow(((PnPSyncDbId)tagged.ServerSyncId).RowId);
                Assert.Equal(string.Empty, inserted["Tag"]);
                resolver.End();

                Assert.True(tagged.Resolved && unsure.Resolved && empty.Resolved && lineGroup.Resolved);
                Assert.Equal("N-1", inserted["Tag"]);
                Assert.Equal("N-2?", server.GetRow(((PnPSyncDbId)unsure.ServerSyncId).RowId)["Tag"]);
                // The ?-suffixed tag is kept as written, and the server Nozzle table ends up with
                // three rows, one for each client nozzle.
                Assert.Equal(3, server.Tables["Nozzle"].Rows.Count);
            }
        }
    }
}
