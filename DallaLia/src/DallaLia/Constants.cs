/*
 * Gathers the shared names for the service, its install folder, process, pipe, mobile template
 * folders and registry values. The setup program uses them to find, register, start and configure
 * the service.
 */
using System;

namespace DallaLia
{
    public static class Constants
    {
        public const string SERVICE_DISPLAY_NAME = "draleRex CALVEZA Connectivity Service";
        public const string SERVICE_NAME = "draleRexDallaLia";
        public const string FOLDER_NAME = "draleRex CALVEZA Connectivity Service";
        public const string PROCESS_NAME = "DallaLia";
        public const string FOLDER_NAME_2x = @"SynoLin Mobile Api";
        public const string MOBILE_SUPERBILL_DIR = @"SuperBills";
        public const string MOBILE_MED_HISTORY_TEMPLATE_DIR = @"MedicalHistoryTemplates";
        public const string MOBILE_INTAKE_FORMS_DIR = @"IntakeForms";

        /// <summary>
        /// This is a compile-time concatenation, so it is always PROCESS_NAME followed by ".RPC"
        /// and changes with PROCESS_NAME.
        /// </summary>
        public const String FH_RPC_PIPE = PROCESS_NAME + ".RPC";
        /// <summary>
        /// Arrays cannot be const, so this is static readonly; it holds the three template folder
        /// names in a fixed order.
        /// </summary>
        public static readonly String[] MOBILE_TEMPLATE_SUBDIRS = { MOBILE_SUPERBILL_DIR, MOBILE_MED_HISTORY_TEMPLATE_DIR, MOBILE_INTAKE_FORMS_DIR };

        /// <summary>
        /// The setup program writes the InitialSetup and EnableManualAutoUpdates values under this
        /// LocalMachine subkey.
        /// </summary>
        public const string LOCAL_MACHINE_SUBKEY = @"Software\DallaLia";
        public const string LOCAL_MACHINE_INITIALSETUPDT = @"InitialSetup";
        public const string LOCAL_MACHINE_ENABLEMANUALAUTOUPDATE = @"EnableManualAutoUpdates";
        public const string LOCAL_MACHINE_MANUALAUTOUPDATEINTERVAL = @"ManualAutoUpdateInterval";
    }
}
