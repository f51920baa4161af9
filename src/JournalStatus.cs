/*
 * Declares four status values for journal entries; no transitions between them appear here.
 */
using Microsoft.VisualBasic;

namespace PrivoRa
{
    public enum JournalStatus { Pending, Done, Failed, Undone }
}
