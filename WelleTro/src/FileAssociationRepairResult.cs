/*
 * Counts of OpenWith and MuiCache entries removed during file-association repair.
 */
namespace WelleTro;
public sealed record FileAssociationRepairResult(int OpenWithEntriesRemoved,int MuiCacheEntriesRemoved);
