/*
 * Declares two enums: a three-value button kind and a seventeen-value Mode naming the program's
 * operations.
 */
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;

namespace NvmeDoctor {
    enum BtnKind { Primary, Secondary, Danger }
    public enum Mode { Health, Quick, Full, All, Trim, Events, Info, Format, CapTest, Diagnose, Backup, Recover, FsRecover, PersistWrite, PersistVerify, Locate, Repair }
}
