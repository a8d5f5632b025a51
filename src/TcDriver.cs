/*
 * Runs a tension-only/compression-only truss analysis from command-line arguments and logs each
 * step to a log file. The arguments become control data, and any additional load files are added.
 * The model file is then split, the linear cases run, then the iteration over the
 * tension/compression cases, and the slave result files are merged into the master result file
 * before it gets its final name. The static fields carry state from TensionCompressionDriver into
 * MergeTheResultFiles and into the cleanup in the finally block. Each stage runs only while
 * operationStatus is still true, so the first failure stops every later stage.
 */
using System;
using System.Collections.Generic;
using System.IO;

using GALDALOR.Sesam.Commons.IO.SifLib.IO;
using GALDALOR.Sesam.Commons.IO.SifLib.Parsing;
using GALDALOR.Sesam.Commons.IO.SifLib.Parsing.ComponentBlockParsers;
using GALDALOR.Sesam.Commons.IO.SifLib.Parsing.SummaryCoverages;
using GALDALOR.Sesam.TensionCompression.Library;

namespace GALDALOR.Sesam.TensionCompression.Driver {
    public static class TcDriver {

        /// <summary>
        /// Set only after additional load files were added successfully; on success the finally
        /// block then deletes the file named by MasterFemFile in the data directory.
        /// </summary>
        private static Boolean additionalLoadFilePresent;
        /// <summary>
        /// Filled by SetDirectories; used by both case runs and by the folder cleanup in the
        /// finally block, which only runs on success, when SetDirectories has always been reached.
        /// </summary>
        private static String analysisPathAndName;
        private static InterpretControlData controlData;
        private static String dataDirectory;
        /// <summary>
        /// Holds the split model; its TensionCompressionAnalysis flag decides whether any analysis
        /// runs, and its output model file is deleted after a successful run.
        /// </summary>
        private static ReadAndSplitFemFile readAndSplitFemFile;
        /// <summary>
        /// Stays null when the log file cannot be created. WriteLogFileMessage and CommandSyntax
        /// assume it is set, while the ConsoleOr methods fall back to the console.
        /// </summary>
        private static StreamWriter tensionCompressionLogWriter;

        public static void TensionCompressionDriver(String[] args) {
            // Starts true, so success needs every stage on the taken path to keep it true; the
            // finally block reads it to choose between the failure message and cleanup.
            Boolean operationStatus = true;
            try {
                // Nothing else runs without the log writer, because most messages below are
                // written only to the log file.
                operationStatus = TensionCompressionHelper.CreateLogFile(
                 out tensionCompressionLogWriter);
                if (operationStatus) {
                    WriteLogFileMessage("BEG Tension Compression Driver.");
                    if (args.Length > 0) {
                        List<String> controlDataAsList =
                            TensionCompressionHelper.GetTheControlData(args);
                        // A null list is treated as wrong keywords or values in the arguments.
                        if (controlDataAsList != null) {
                            controlData =
                             new InterpretControlData(controlDataAsList);
                            if (TensionCompressionHelper.FilesPresent(controlData)) {
                                if (TensionCompressionHelper
                                 .AdditionalLoadFilePresent(controlData)) {
                                    // If this fails, the split and analysis are skipped and two
                                    // messages are logged: the one just below and "Additional Load
                                    // File not found." from the else branch further down.
                                    operationStatus = TensionCompressionHelper
                                     .AddAdditionalLoadFiles(controlData);
                                    if (operationStatus) {
                                        additionalLoadFilePresent = true;
                                    }
                                    else {
                                        WriteLogFileMessage("Additional "
                                         + "load data not added to analysis.");
                                    }
                                }
                                if (operationStatus) {
                                    readAndSplitFemFile =
                                     new ReadAndSplitFemFile(controlData);
                                    // The split runs before TensionCompressionAnalysis is read. A
                                    // false flag, meaning no tension-only or compression-only
                                    // truss elements, ends the run as a failure.
                                    readAndSplitFemFile.ExecuteSplit();
                                    if (readAndSplitFemFile
                                     .TensionCompressionAnalysis) {
                                        // Sets the analysis folder and data directory that the
                                        // case runs, the merge and the cleanup all use.
                                        TensionCompressionHelper.SetDirectories(
                                         controlData, out analysisPathAndName,
                                         out dataDirectory);
                                        String logMessageIfOperationFailed;
                                        // The linear cases run first, and the iteration over the
                                        // tension/compression cases runs only after they succeed;
                                        // each call returns its failure text through the out
                                        // parameter for the log.
                                        operationStatus = TensionCompressionHelper
                                         .RunTheLinearFeCases(analysisPathAndName, dataDirectory,
                                         readAndSplitFemFile, out logMessageIfOperationFailed);
                                        if (!operationStatus) {
                                            WriteLogFileMessage(logMessageIfOperationFailed);
                                        }
                                        if (operationStatus) {
                                            operationStatus = TensionCompressionHelper
                                             .RunIterationOnTheTcCases(analysisPathAndName,
                                             dataDirectory, readAndSplitFemFile,
                                             out logMessageIfOperationFailed);
                                            if (!operationStatus) {
                                                WriteLogFileMessage(logMessageIfOperationFailed);
                                            }
                                        }
                                        if (operationStatus) {
                                            // Merging and renaming is the last stage, so its
                                            // result alone decides whether the finally block
                                            // cleans up.
                                            operationStatus = MergeTheResultFiles();
                                        }
                                    }
                                    else {
                                        WriteLogFileMessage("No truss elements have been assigned "
                                         + "the Tension only or the Compression only beam type "
                                         + "property - no analysis has been run.");
                                        operationStatus = false;
                                    }
                                }
                                else {
                                    // Reached only when adding the additional load files failed.
                                    WriteLogFileMessage("Additional Load File not found.");
                                }
                            }
                            else {
                                WriteLogFileMessage("Model and Result File not found.");
                                operationStatus = false;
                            }
                        }
                        else {
                            WriteLogFileMessage("Wrong keywords or values used in argument list.");
                            CommandSyntax();
                            operationStatus = false;
                        }
                    }
                    else {
                        WriteLogFileMessage("Argument list empty.");
                        CommandSyntax();
                        operationStatus = false;
                    }
                    // END is logged only on success; a failure gets the failure line from the
                    // finally block instead.
                    if (operationStatus) {
                        WriteLogFileMessage("END Tension Compression Driver.");
                    }
                }
                else {
                    WriteConsoleOrLogFileMessage("Cannot create the Tension Compression log file.");
                }
            }
            catch (Exception e) {
                // Any exception counts as a failure, so the finally block skips cleanup and the
                // analysis files stay where they are.
                operationStatus = false;
                WriteConsoleOrLogFileExceptionMessage(e);
            }
            finally {
                if (!operationStatus) {
                    WriteConsoleOrLogFileMessage(
                     "END Tension Compression Driver ***Operation Failed***.");
                }
                if (operationStatus) {
                    // Cleanup happens only after a fully successful run. If a read-only file
                    // blocks it, the analysis folder is kept and this is reported.
                    if (!TensionCompressionHelper.CleanAndDeleteAnalysisFolder(
                     analysisPathAndName)) {
                            WriteConsoleOrLogFileMessage("At least one file in the "
                             + "analysis folder was read only -> "
                             + "analysis folder not cleaned and deleted.");
                        }
                    // Removes the output model file written by the split.
                    if (readAndSplitFemFile != null) {
                        if (File.Exists(readAndSplitFemFile.TheOutputModelFile.TheFileInfo.FullName)) {
                            File.Delete(readAndSplitFemFile.TheOutputModelFile.TheFileInfo.FullName);
                        }
                    }
                    // The null checks guard against partially set state, because this code runs in
                    // the finally block.
                    if (additionalLoadFilePresent) {
                        if (dataDirectory != null) {
                            if (controlData != null) {
                                if (controlData.MasterFemFile != null) {
                                    String copyTargetFile = Path.Combine(dataDirectory,
                                     controlData.MasterFemFile);
                                    if (File.Exists(copyTargetFile)) {
                                        File.Delete(copyTargetFile);
                                    }
                                }
                            }
                        }
                    }
                    // Deletes MFR_Parameter.DAT from the data directory if it exists and is not
                    // read-only.
                    if (dataDirectory != null) {
                        String pathToMfrParameterDat = Path.Combine(dataDirectory,
                         "MFR_Parameter.DAT");
                        FileInfo mfrParameterFileInfo = new FileInfo(pathToMfrParameterDat);
                        if (mfrParameterFileInfo.Exists && !mfrParameterFileInfo.IsReadOnly) {
                            mfrParameterFileInfo.Delete();
                        }
                    }
                }
                // Runs on every outcome, so the log is always closed.
                FlushAndCloseLogFile();
            }
        }

        /// <summary>
        /// Flushes after each line so the log holds everything written so far. This requires the
        /// writer to exist; every caller runs after the log file was created.
        /// </summary>
        private static void WriteLogFileMessage(String message) {
            tensionCompressionLogWriter.WriteLine(message);
            tensionCompressionLogWriter.Flush();
        }

        /// <summary>
        /// For messages that may be written before the log exists or after creating it failed.
        /// </summary>
        private static void WriteConsoleOrLogFileMessage(String message) {
            if (tensionCompressionLogWriter != null) {
                tensionCompressionLogWriter.WriteLine(message);
                tensionCompressionLogWriter.Flush();
            }
            else {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Prints the usage text to both the console and the log. It writes to the log writer
        /// without a null check, which holds because it is called only after the log was created.
        /// </summary>
        private static void CommandSyntax() {
            Console.WriteLine(String.Empty);
            Console.WriteLine("Syntax when input file is passed through the argument list:");
            Console.WriteLine("TensionCompression -InputFile pathAndNameToInputFile");
            Console.WriteLine(String.Empty);
            Console.WriteLine("Syntax when arguments are passed through the argument list:");
            Console.WriteLine("TensionCompression -FEMFileName "
             + "ModelT1.fem -ResultFileName ModelR1.sin "
             + "-FolderPath C:\\tmp\\here -TCLoadCases 1-2");
            Console.WriteLine("If a result file name is not specified, "
             + "then if the FEMFileName = PrefixTn.fem "
             + "the result file name is assumed to be PrefixRn.sin.");
            Console.WriteLine(String.Empty);
            tensionCompressionLogWriter.WriteLine(String.Empty);
            tensionCompressionLogWriter.WriteLine("Syntax when input file is passed "
             + "through the argument list:");
            tensionCompressionLogWriter.WriteLine("TensionCompression -InputFile "
             + "pathAndNameToInputFile");
            tensionCompressionLogWriter.WriteLine(String.Empty);
            tensionCompressionLogWriter.WriteLine("Syntax when arguments are passed "
             + "through the argument list:");
            tensionCompressionLogWriter.WriteLine("TensionCompression -FEMFileName "
             + "ModelT1.fem -ResultFileName "
             + "ModelR1.sin -FolderPath C:\\tmp\\here -TCLoadCases 1-2");
            tensionCompressionLogWriter.WriteLine("If a result file name is not specified, "
             + "then if the FEMFileName = PrefixTn.fem "
             + "the result file name is assumed to be PrefixRn.sin.");
            tensionCompressionLogWriter.WriteLine(String.Empty);
            tensionCompressionLogWriter.Flush();
        }

        /// <summary>
        /// Merges the slave result files into the master result file, then sets the final result
        /// file name. If TensionCompressionAnalysis were false, merging would be skipped but
        /// renaming would still run; the driver calls this only when the flag is true.
        /// </summary>
        private static Boolean MergeTheResultFiles() {
            Boolean operationStatus = true;
            if (readAndSplitFemFile.TensionCompressionAnalysis) {
                String masterSinFile;
                Dictionary<Int32, String> slaveFiles;
                TensionCompressionHelper.GetMasterFileAndSlaveResults(dataDirectory,
                 readAndSplitFemFile, out masterSinFile, out slaveFiles);
                // An empty master name is treated as a missing result file, and the rename is
                // skipped.
                if (masterSinFile != String.Empty) {
                    RunThroughResultFilesAndMerge(masterSinFile, slaveFiles);
                }
                else {
                    WriteLogFileMessage("Result File not found");
                    operationStatus = false;
                }
            }
            if (operationStatus) {
                operationStatus =
                    TensionCompressionHelper.SetFinalResultFileName(
                    readAndSplitFemFile);
                if (!operationStatus) {
                    WriteLogFileMessage(
                     "Result File not set to correct result file name due to an error");
                }
            }
            return operationStatus;
        }

        /// <summary>
        /// The master file name is joined to the data directory, while each slave path is used as
        /// given. One copy command built on the master handle runs once for each slave file, with
        /// that slave's key.
        /// </summary>
        private static void RunThroughResultFilesAndMerge(String masterSinFile,
         Dictionary<Int32, String> slaveFiles) {
            SifStreamFactory sifStreamFactory = SifStreamFactory.GetInstance();
            using (DirectAccessFile directAccessFileIn =
             sifStreamFactory.OpenDirectAccess(Path.Combine(dataDirectory,
             masterSinFile), false)) {
                var copyCommand = new GALDALOR.Commons.IO.Commands.CopyCommand(
                 directAccessFileIn);
                foreach (KeyValuePair<Int32, String> fileRef in slaveFiles) {
                    // Each slave file is opened, used and closed before the next one, so only one
                    // slave handle is open at a time.
                    using (DirectAccessFile directAccessFileOut =
                     sifStreamFactory.OpenDirectAccess(fileRef.Value, true)) {
                        copyCommand.Execute(directAccessFileOut, fileRef.Key);
                    }
                    // Deleted only after its copy returns and its handle is closed by the using
                    // block; an exception from the copy skips the delete and leaves this slave
                    // file in place.
                    File.Delete(fileRef.Value);
                }
            }
        }

        /// <summary>
        /// Writes the message, the inner exception and the stack trace between BEG and END markers,
        /// to the log if it exists and otherwise to the console.
        /// </summary>
        private static void WriteConsoleOrLogFileExceptionMessage(Exception e) {
            if (tensionCompressionLogWriter != null) {
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.WriteLine(
                 "BEG Tension Compression Driver Exception");
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.Write(e.Message);
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.Write(e.InnerException);
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.Write(e.StackTrace);
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.WriteLine(String.Empty);
                tensionCompressionLogWriter.WriteLine(
                 "END Tension Compression Driver Exception");
                tensionCompressionLogWriter.Flush();
            }
            else {
                Console.WriteLine(String.Empty);
                Console.WriteLine("BEG Tension Compression Driver Exception");
                Console.WriteLine(String.Empty);
                Console.Write(e.Message);
                Console.WriteLine(String.Empty);
                Console.Write(e.InnerException);
                Console.WriteLine(String.Empty);
                Console.Write(e.StackTrace);
                Console.WriteLine(String.Empty);
                Console.WriteLine(String.Empty);
                Console.WriteLine("END Tension Compression Driver Exception");
            }
        }

        /// <summary>
        /// The null check covers a log file that was never created.
        /// </summary>
        private static void FlushAndCloseLogFile() {
            if (tensionCompressionLogWriter != null) {
                tensionCompressionLogWriter.Flush();
                tensionCompressionLogWriter.Close();
            }
        }
    }
}
