/*
 * Carries export or import progress, meaning the current record number and the total record count,
 * to RefreshProgress handlers.
 */
using Rocks.BL;
using Rocks.Entities;
using System;

namespace Rocks.DTS
{
    public class ExportImportEventArgs : EventArgs
    {
        public ExportImportEventArgs(int currentRecord, int numRecords)
        {
            NumRecords = numRecords;
            CurrentRecord = currentRecord;
        }
        public int NumRecords { get; set; }
        public int CurrentRecord { get; set; }
    }
}
