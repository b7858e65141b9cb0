/*
 * Fills an Excel workbook with details looked up in SQL Server for the sample numbers it lists,
 * and adds or removes an xlsx context-menu entry that starts the program. The first activation
 * runs AfterWindowShown, which either waits for the user to pick a file or calls Main directly
 * with the file from the command line. Main copies the workbook to a _PROCESSED file and opens it
 * through Excel interop. FindSampleNumbers then fills cislo_vzorku keyed by sheet row, ReadSQL
 * completes those entries, UpdateColumns writes them back, ArrangeColumns formats the sheet and
 * CloseExcel saves it. These steps share excelApp, excelWorkBook, excelWorkSheet, excel_type, year
 * and cislo_vzorku, so each must run after the step that sets what it reads. A failing step calls
 * ShowError with shutdown, which ends the process.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using CSHARP_HELPER;


namespace LAB_EXCEL_FILLER
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// SQL login settings used by ReadSQL to build its connection string. AfterWindowShown
        /// fills them, and the second command-line argument can replace the server.
        /// </summary>
        public struct _sql_conn_struct
        {
            public string server;
            public string user_name;
            public string password;
        }

        public _sql_conn_struct sql_conn_struct;

        /// <summary>
        /// One sheet row's data. FindSampleNumbers creates it with only cislo set and the other
        /// text fields empty; ReadSQL replaces it with the database values when a matching row
        /// comes back.
        /// </summary>
        public struct _sql_info_struct
        {
            public string cislo;
            public string pacient;
            public string lekar;
            public string RC;
            public string ICP;
            public string Odbornost;
            public string Mesto;
            public string datum_odberu;
            public string datum_validace;
        }

        /// <summary>
        /// Verbosity for Log. A message is shown only when its level is not above debug_level, so
        /// DEBUG messages are hidden while debug_level is LOG.
        /// </summary>
        public enum _DEBUG_LEVEL
        {
            LOG = 0,
            DEBUG,
        }

        /// <summary>
        /// Workbook layout chosen in OpenExcelFile. It decides which sheet is used, where sample
        /// numbers are read and which columns are filled and formatted.
        /// </summary>
        public enum _EXCEL_TYPE
        {
            plain_excel,
            with_results,
            unknown
        }


        /// <summary>
        /// Name of the xlsx context-menu command that InstallButtonUpdate and install_button_Click
        /// read, register and delete.
        /// </summary>
        const string EXCEL_CONTENT_MENU_NAME = ">>> Aktualizovat EXCEL";
        const string APPLICATION_NAME = "lab_excel_filler.exe";
        const string APPLICATION_TITLE = "LAB EXCEL FILLER 1.2";

        /// <summary>
        /// Excel interop objects for the workbook being processed. OpenExcelFile creates them, and
        /// CloseExcel or ShowError closes and releases them.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Application excelApp;
        public Microsoft.Office.Interop.Excel.Workbook excelWorkBook;
        public Microsoft.Office.Interop.Excel.Worksheet excelWorkSheet;

        /// <summary>
        /// Setting the name also shows it in the status bar, so the bar always displays the file
        /// currently being worked on.
        /// </summary>
        public string excel_file_name
        {
            get => __excel_file_name;

            set
            {
                __excel_file_name = value;
                excel_file_name_status_bar.Text = excel_file_name;
            }
        } 

        string year = "";
        /// <summary>
        /// Keyed by worksheet row number, so UpdateColumns can write each entry back to the row it
        /// was read from.
        /// </summary>
        public Dictionary<int, _sql_info_struct> cislo_vzorku = new Dictionary<int, _sql_info_struct>();
        public _DEBUG_LEVEL debug_level = _DEBUG_LEVEL.LOG;
        public _EXCEL_TYPE excel_type = _EXCEL_TYPE.unknown;
        /// <summary>
        /// Sheet names collected by OpenExcelFile and used to recognise the workbook layout.
        /// </summary>
        public List<String> worksheetnames = new List<string>();

        string __excel_file_name = "";
        /// <summary>
        /// Appends a dot to the log every second while a "..." message is pending. Log starts and
        /// stops it.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();
            timer.Tick += timer_Tick;
        }

        /// <summary>
        /// Lets the UI repaint while work runs on the UI thread. Invoking an empty delegate at
        /// ApplicationIdle priority returns only after higher-priority dispatcher work, such as
        /// rendering, has been processed. Any exception is swallowed.
        /// </summary>
        public static void DoEvents()
        {
            try
            {
                App.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                              new Action(delegate { }));


            }
            catch { }
        }

        /// <summary>
        /// Shows an error box. With shutdown set, it saves and closes the workbook, quits Excel,
        /// releases the COM objects and ends the process with exit code 2. Callers such as Main
        /// therefore never continue past a fatal error.
        /// </summary>
        public void ShowError(string text, bool shutdown = false)
        {
            MessageBox.Show(text, "CHYBA!", MessageBoxButton.OK, MessageBoxImage.Error);
            if (shutdown)
            {
                try
                {
                    try
                    {
                        if (excelWorkBook != null)
                            excelWorkBook.Close(true);

                        if (excelApp != null)
                            excelApp.Quit();

                        if (excelApp != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        if (excelWorkBook != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkBook);
                        if (excelWorkSheet != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkSheet);
                    }
                    catch { }

                    // Environment.Exit follows Shutdown so the process ends at once instead of
                    // returning to the caller's remaining steps.
                    Application.Current.Shutdown();
                    Environment.Exit(2);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Asks for an .xlsx file and stores it in excel_file_name. It returns false on cancel, on
        /// a non-xlsx choice or on any exception.
        /// </summary>
        public bool OpenExcelFileDialog()
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Title = "Vyber EXCEL soubor";
                dialog.Filter = "Excel Soubor|*.xlsx";
                // If the chosen path does not exist after trimming, the dialog opens again rather
                // than returning.
                while (true)
                {
                    if (dialog.ShowDialog(this) == true)
                    {
                        // The extension is compared upper-cased, so ".XLSX" and ".xlsx" both pass;
                        // any other extension shows an error and fails.
                        if (System.IO.Path.GetExtension(dialog.FileName).ToUpper() != ".XLSX") { ShowError("Nevybrali jste soubor excelu: " + dialog.FileName); return false; }
                        if (File.Exists(dialog.FileName.Trim()))
                        {
                            excel_file_name = dialog.FileName.Trim();
                            return true;
                        }
                    }
                    else return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Progress dots for a pending "..." message. Ticks run on the UI thread, so they appear
        /// only when the dispatcher gets to process them, for example during DoEvents.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            log_box.AppendText(".");
            log_box.ScrollToEnd();

            DoEvents();
        }

        /// <summary>
        /// Appends text to the log box. A message ending in "..." stays on the same line and starts
        /// the dot timer; the next message not ending in "..." stops the timer and ends its line.
        /// For example, "Opening ..." followed by " HOTOVO" shows as one line with dots between the
        /// two parts.
        /// </summary>
        public void Log(string text, _DEBUG_LEVEL dl = _DEBUG_LEVEL.LOG)
        {
            // LOG is 0 and DEBUG is 1, so with debug_level at LOG any DEBUG message returns here
            // unshown.
            if (dl > debug_level) return;

            if (!text.Trim().EndsWith("..."))
            {
                if (timer.IsEnabled) timer.Stop();
                log_box.AppendText(text + Environment.NewLine);
            }
            else
            {
                log_box.AppendText(text);
                if (!timer.IsEnabled) // can have been enabled in the previous call
                {
                    timer.Interval = new TimeSpan(0, 0, 0, 1);
                    timer.Start();
                }
            }

            log_box.ScrollToEnd();

            DoEvents();
        }

        /// <summary>
        /// Opens file_name in a new Excel instance, records the creation year and sheet names, sets
        /// excel_type and selects excelWorkSheet. It returns false and closes Excel if the layout
        /// is not recognised or opening throws.
        /// </summary>
        public bool OpenExcelFile(string file_name)
        {
            // Closes any previously opened workbook first, so only one Excel instance is held at a
            // time.
            CloseExcel();

            excelApp = new Microsoft.Office.Interop.Excel.Application();
            // Excel keeps a "~$" owner file beside a workbook it has open. If that file exists,
            // ShowError with shutdown ends the program before the workbook is touched.
            if (ExcelLockFileExists(file_name)) ShowError("Soubor: " + excel_file_name + " je otevřen a používán jinde!", true);

            try
            {
                // The year comes from the file system creation time, not from the sheet contents.
                // Main keeps the copy's creation time equal to the source's for this reason.
                year = System.IO.File.GetCreationTime(file_name).Year.ToString();
                excelWorkBook = excelApp.Workbooks.Open(file_name);


                // Every sheet name is appended to worksheetnames and logged at DEBUG level.
                foreach (Microsoft.Office.Interop.Excel.Worksheet s in excelWorkBook.Worksheets)
                {
                    worksheetnames.Add(s.Name);
                    Log(s.Name, _DEBUG_LEVEL.DEBUG);
                }

                excel_type = _EXCEL_TYPE.unknown;
                // A single-sheet workbook is plain, one with both FAM and HEX has results; any
                // other stays unknown and is refused.
                if (worksheetnames.Count == 1) excel_type = _EXCEL_TYPE.plain_excel;
                else
                {
                    if (worksheetnames.IndexOf("FAM") != -1 && worksheetnames.IndexOf("HEX") != -1) // suma suportovana sablona aktualne
                        excel_type = _EXCEL_TYPE.with_results;
                }

                if (excel_type == _EXCEL_TYPE.unknown) { ShowError("Soubor: " + file_name + " nemá správný formát!"); CloseExcel(); return false; }

                // Interop collections are 1-based, so Worksheets[1] is the first sheet. The
                // with_results layout always uses the sheet named FAM.
                excelWorkSheet = excel_type == _EXCEL_TYPE.plain_excel ?    excelWorkBook.Worksheets[1] : excelWorkBook.Worksheets["FAM"];  

                return true;
            }
            catch (Exception)
            { CloseExcel(); return false; }
        }

        /// <summary>
        /// Builds the path of Excel's "~$" owner file: for a file named run.xlsx it checks for
        /// ~$run.xlsx in the same directory.
        /// </summary>
        public bool ExcelLockFileExists(string file_name)
        {
            return System.IO.File.Exists(Path.GetDirectoryName(file_name) + @"\~$" + Path.GetFileName(file_name));
        }

        /// <summary>
        /// Saves and closes the workbook, quits Excel and releases the COM references. A failure
        /// here is fatal and ends the program through ShowError.
        /// </summary>
        public void CloseExcel()
        {
            try
            {
                // Close(true) saves changes, so this is the step that writes the processed
                // workbook to disk.
                if (excelWorkBook != null)
                    excelWorkBook.Close(true);

                if (excelApp != null)
                    excelApp.Quit();

                // Releasing the COM references after Quit lets the Excel process exit instead of
                // staying behind without a window.
                if (excelApp != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                if (excelWorkBook != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkBook);
                if (excelWorkSheet != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkSheet);
            }
            catch(Exception ex)
            {
                ShowError("Nepovedlo se ukočit EXCEL\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Reads one cell by 1-based row and column. An empty cell gives "", and other values give
        /// their ToString form, so a numeric cell holding 12345 reads as "12345".
        /// </summary>
        public string GetCellValue(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            object o = ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, column]).Value;

            if (o == null) return "";
            return o.ToString();
        }

        public void SetCellValue(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column, string value)
        {
            ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, column]).Value = value;
        }

        /// <summary>
        /// Fills cislo_vzorku with one entry per sheet row, keyed by row number, holding the
        /// trimmed sample number, or "0" for an empty cell. It returns false if the Sample header
        /// is missing or if fewer than rows minus 10 entries were stored.
        /// </summary>
        public bool FindSampleNumbers(Microsoft.Office.Interop.Excel.Worksheet excelWorkSheet)
        {
            // Clears the results of any earlier run so only rows of this sheet are kept.
            cislo_vzorku.Clear();

            // find column with header "Sample"
            int cols = excelWorkSheet.UsedRange.Columns.Count;
            int rows = excelWorkSheet.UsedRange.Rows.Count;

            if (excel_type == _EXCEL_TYPE.with_results)
            {
                // The header row is scanned case-insensitively. If the last used column is reached
                // without a match, the method reports the error and fails.
                int cell_sample = 1;
                for (int c = 1; c <= cols; c++)
                {
                    if (GetCellValue(excelWorkSheet, 1, c).ToUpper() == "SAMPLE")
                    {
                        cell_sample = c;
                        break;
                    }
                    else if (c == cols) { ShowError("Nenašel jsem sloupec s názvem: Sample"); return false; }
                }

                // Data starts at row 2 because row 1 holds the headers in this layout.
                for (int r = 2; r <= rows; r++)
                {
                    string cislo = GetCellValue(excelWorkSheet, r, cell_sample).Trim();
                    // An empty cell becomes "0", so every row still gets an entry and receives
                    // values in UpdateColumns.
                    if (cislo == "") cislo = "0";
                    cislo_vzorku[r] = new _sql_info_struct() { cislo = cislo, lekar = "", pacient = "", ICP = "", Mesto = "", Odbornost = "", RC = "" };
                    Log("row: " + r.ToString() + "    cislo:" + cislo, _DEBUG_LEVEL.DEBUG);
                }

                // Each data row adds one entry, so a sheet with 50 used rows stores 49 entries,
                // which is not below 50 - 10 = 40.
                if (cislo_vzorku.Count < rows - 10) return false;
                else return true;
            }
            else
            {
                // The plain layout has no header row: sample numbers are read from column A
                // starting at row 1.
                for (int r = 1; r <= rows; r++)
                {
                    string cislo = GetCellValue(excelWorkSheet, r, 1).Trim();
                    if (cislo == "") cislo = "0";
                    cislo_vzorku[r] = new _sql_info_struct() { cislo = cislo, lekar = "", pacient = "", ICP = "", Mesto = "", Odbornost = "", RC = "" };
                    Log("row: " + r.ToString() + "    cislo:" + cislo, _DEBUG_LEVEL.DEBUG);
                }

                if (cislo_vzorku.Count < rows - 10) return false;
                else return true;
            }
        }

        /// <summary>
        /// Formats the sheet after the values are written. It sets widths, wrapping, alignment,
        /// print setup and a minimum row height, using different column ranges for each layout.
        /// </summary>
        public void ArrangeColumns(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            int cols = sheet.UsedRange.Columns.Count;
            int rows = sheet.UsedRange.Rows.Count;

            if (excel_type == _EXCEL_TYPE.with_results)
            {
                for (int c = 1; c <= cols; c++)
                {
                    // Hides the first column whose header is FLUOR by setting its width to 0; only
                    // one such column is hidden.
                    if (GetCellValue(sheet, 1, c).ToUpper() == "FLUOR")
                    {
                        ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[1, c]).EntireColumn.ColumnWidth = 0;
                        break;
                    }
                }

                // With 50 used rows, the print area becomes "A1:N50", and row 1 plus columns A to
                // N repeat on every printed page.
                sheet.PageSetup.Orientation = Microsoft.Office.Interop.Excel.XlPageOrientation.xlLandscape;
                sheet.PageSetup.PrintArea = "A1:N" + rows.ToString();
                sheet.PageSetup.PrintTitleRows = "$1:$1";
                sheet.PageSetup.PrintTitleColumns = "$A:$N";

                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 2]).Columns.AutoFit(); // sampleCol
                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 5]).Columns.AutoFit(); // URT
                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 6]).Columns.AutoFit(); // V-WCR
                // Headers for columns 12 to 19 (L to S), in the same order that UpdateColumns
                // fills them.
                SetCellValue(sheet, 1, 12, "RČ");
                SetCellValue(sheet, 1, 13, "Pacient");
                SetCellValue(sheet, 1, 14, "Lékař");
                SetCellValue(sheet, 1, 15, "IČP");
                SetCellValue(sheet, 1, 16, "Odbornost");
                SetCellValue(sheet, 1, 17, "Město");
                SetCellValue(sheet, 1, 18, "Datum Odběru");
                SetCellValue(sheet, 1, 19, "Datum Kontroly");

                ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[1, 12]).ColumnWidth = 12;
                ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[1, 13]).ColumnWidth = 41;
                ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[1, 14]).ColumnWidth = 77;

                // Columns 13 and 14 hold the long pacient and lekar texts. Wrapping them and
                // auto-fitting the rows keeps the text visible in the fixed widths set above.
                sheet.Range[sheet.Cells[2, 13], sheet.Cells[rows, 14]].WrapText = true;
                sheet.Range[sheet.Cells[2, 13], sheet.Cells[rows, 14]].Rows.AutoFit();

                sheet.Range[sheet.Cells[1, 15], sheet.Cells[rows, 19]].Columns.AutoFit();

                // Auto-fit can make rows shorter than 15 points; this raises every such data row
                // back to 15.
                for (int r = 2; r <= rows; r++)
                {
                    if (((Microsoft.Office.Interop.Excel.Range)sheet.Cells[r, 1]).RowHeight < 15)
                    {
                        ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[r, 1]).RowHeight = 15;
                    }
                }
            }
            else
            {

                // The plain layout prints only columns A to D, starting from row 1.
                sheet.PageSetup.Orientation = Microsoft.Office.Interop.Excel.XlPageOrientation.xlLandscape;
                sheet.PageSetup.PrintArea = "A1:D" + rows.ToString();

                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 2]).ColumnWidth = 12;
                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 3]).ColumnWidth = 36;
                ((Microsoft.Office.Interop.Excel.Range)excelWorkSheet.Cells[1, 4]).ColumnWidth = 63;

                // Columns 1 to 9 are centred vertically, and columns 5 to 9 are centred
                // horizontally with font size 8.
                excelWorkSheet.Range[sheet.Cells[1, 1], sheet.Cells[rows, 9]].VerticalAlignment = 
                        Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                sheet.Range[sheet.Cells[1, 5], sheet.Cells[rows, 9]].HorizontalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;

                sheet.Range[sheet.Cells[1, 3], sheet.Cells[rows, 9]].Font.Size = 8;
                sheet.Range[sheet.Cells[1, 3], sheet.Cells[rows, 4]].WrapText = true;
                sheet.Range[sheet.Cells[1, 3], sheet.Cells[rows, 4]].Rows.AutoFit();
                sheet.Range[sheet.Cells[1, 5], sheet.Cells[rows, 9]].Columns.AutoFit();

                // Starts at row 1 because the plain layout has no header row, so every row gets
                // the 15-point minimum height.
                for (int r = 1; r <= rows; r++)
                {
                    if (((Microsoft.Office.Interop.Excel.Range)sheet.Cells[r, 1]).RowHeight < 15)
                    {
                        ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[r, 1]).RowHeight = 15;
                    }
                }
            }
        }

        /// <summary>
        /// Queries SQL Server for all sample numbers in cislo_vzorku at once and replaces each
        /// matched entry with the returned details. It returns false on any exception, including
        /// connection failures and an empty sample list, which leaves "in ()" in the query.
        /// </summary>
        public bool ReadSQL()
        {
            try
            {
                // The query selects its database with its own "use" statement, because the
                // connection string built below names no database.
                string query = @" use OpenLIMS_ValleVex;
                                    select z.Cislo
                                    ,concat(r.Jmeno, ' ', r.Prijmeni, '(', r.Email, ' ', r.Mobil, ')') as 'Pacient'
                                    ,concat(o.Nazev, ' (', o.Adresa1, ' ', o.Adresa2, ' ', o.Misto, ') ', o.Telefon) as 'Lekar'
                                    ,PID1 as 'RC', ZkratkaSt as 'ICP', KodOdbornost as 'Odbornost', o.Misto as 'Mesto'
                                    --,len(concat(r.Jmeno, ' ', r.Prijmeni, '(', r.Email, ' ', r.Mobil, ')')) as 'lPacient'
                                    --,len(concat(o.Nazev, ' (', o.Adresa1, ' ', o.Adresa2, ' ', o.Misto, ') ', o.Telefon)) as 'lLekar'
                                    ,case when z.KV1 = 12 then z.DatumKontroly else cast (null as datetime) end as 'DatumKontroly'
                                    ,zd.DatumPrijem as 'DatumPrijem'
                                    from Zad z
                                    join Zadanka zd on zd.IDZadanka = z.IDZadanka
                                    join Oddeleni o on o.IDOddeleni = zd.IDOddeleni
                                    join Registr r on r.IDRegistr = zd.IDRegistr
                                    where
                                    z.Cislo in (@ID_cislo) and
                                    z.DatumZacRady = '@datzacrady'
                                    and z.IDTypZadanka = 67";

                // create variant db connection
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                // Only server, user and password are set, so the connection uses SQL Server
                // authentication.
                sqlBuilder.DataSource = sql_conn_struct.server;
                sqlBuilder.UserID = sql_conn_struct.user_name;
                sqlBuilder.Password = sql_conn_struct.password;

                string connectionString = sqlBuilder.ConnectionString;


                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    SqlCommand command = new SqlCommand();
                    command.Connection = con;

                    // Gives each sample its own parameter. Three samples produce
                    // "@cislo0,@cislo1,@cislo2", which replaces the @ID_cislo placeholder inside
                    // "in (...)".
                    string cisla = "";
                    int index = 0;
                    foreach (_sql_info_struct k in cislo_vzorku.Values)
                    {
                        string param_name = "@cislo" + index.ToString();
                        command.Parameters.AddWithValue(param_name, k.cislo);
                        cisla += param_name + ",";
                        index++;
                    }
                    cisla = cisla.TrimEnd(new char[] { ',' });

                    query = query.Replace("@ID_cislo", cisla);
                    // Removes the quotes around the placeholder so it becomes a real parameter,
                    // bound to "1.1." followed by the year read in OpenExcelFile.
                    query = query.Replace("'@datzacrady'", "@datzacrady");
                    command.Parameters.AddWithValue("@datzacrady", "1.1." + year);

                    command.CommandText = query;

                    Log("Připojuju se na SQL server ...", _DEBUG_LEVEL.LOG);

                    con.Open();

                    Log(" HOTOVO", _DEBUG_LEVEL.LOG);
                    Log("Spouštím dotaz na SQL serveru ...", _DEBUG_LEVEL.LOG);

                    SqlDataReader reader = command.ExecuteReader();

                    Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                    try
                    {
                        // Every returned row is matched against the stored sample numbers;
                        // returned numbers with no match are only logged.
                        while (reader.Read())
                        {
                            Log("Cislo: " + reader["Cislo"]?.ToString() + " | Pacient: " + reader["Pacient"]?.ToString() + " | Lekar: " + reader["Lekar"]?.ToString(), _DEBUG_LEVEL.DEBUG);

                            foreach (int r in cislo_vzorku.Keys)
                            {
                                // Both numbers are upper-cased, as SQL Server's comparison
                                // ignores case. The first matching row takes the result, so a
                                // sample number repeated in the sheet fills only one of its rows.
                                if (cislo_vzorku[r].cislo.ToUpper() == reader["Cislo"].ToString().ToUpper())
                                {

                                    cislo_vzorku[r] = new _sql_info_struct()
                                    {
                                        cislo = reader["Cislo"].ToString(),
                                        lekar = reader["Lekar"].ToString(),
                                        pacient = reader["Pacient"].ToString(),
                                        ICP = reader["ICP"].ToString(),
                                        RC = reader["RC"].ToString(),
                                        Odbornost = reader["Odbornost"].ToString(),
                                        Mesto = reader["Mesto"].ToString(),
                                        datum_odberu = reader["DatumPrijem"].ToString(),
                                        datum_validace = reader["DatumKontroly"].ToString() == "" ? "nezkontrolováno" : reader["DatumKontroly"].ToString()
                                    };

                                    // Leaves the key loop right after the assignment, so
                                    // enumeration does not continue over the dictionary that was
                                    // just written.
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The reader is closed even if filling the entries throws; the outer catch
                        // then turns the exception into false.
                        reader.Close();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts a slash after the sixth character: "1234567890" becomes "123456/7890". Values of
        /// six characters or fewer are returned unchanged.
        /// </summary>
        public string UpravRC(string RC)
        {
            if (RC.Length <= 6) return RC;
            else
                return RC.Substring(0, 6) + "/" + RC.Substring(6);

        }

        /// <summary>
        /// Writes every cislo_vzorku entry into its own row: columns 12 to 19 for with_results, 2
        /// to 9 for plain. Rows with no database match get the empty strings set in
        /// FindSampleNumbers. Any interop exception returns false.
        /// </summary>
        public bool UpdateColumns(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            try
            {
                if (excel_type == _EXCEL_TYPE.with_results)
                {
                    // The keys start at row 2 in this layout, so the header row written by
                    // ArrangeColumns is not overwritten.
                    foreach (int r in cislo_vzorku.Keys)
                    {
                        SetCellValue(sheet, r, 12, UpravRC(cislo_vzorku[r].RC)); 
                        SetCellValue(sheet, r, 13, cislo_vzorku[r].pacient);
                        SetCellValue(sheet, r, 14, cislo_vzorku[r].lekar);
                        SetCellValue(sheet, r, 15, cislo_vzorku[r].ICP);
                        SetCellValue(sheet, r, 16, cislo_vzorku[r].Odbornost);
                        SetCellValue(sheet, r, 17, cislo_vzorku[r].Mesto);
                        SetCellValue(sheet, r, 18, cislo_vzorku[r].datum_odberu);
                        SetCellValue(sheet, r, 19, cislo_vzorku[r].datum_validace);
                    }
                    return true;
                }
                else
                {
                    // In the plain layout the data begins next to the sample number in column A,
                    // from row 1.
                    foreach (int r in cislo_vzorku.Keys)
                    {
                        SetCellValue(sheet, r, 2, UpravRC(cislo_vzorku[r].RC));
                        SetCellValue(sheet, r, 3, cislo_vzorku[r].pacient);
                        SetCellValue(sheet, r, 4, cislo_vzorku[r].lekar);
                        SetCellValue(sheet, r, 5, cislo_vzorku[r].ICP);
                        SetCellValue(sheet, r, 6, cislo_vzorku[r].Odbornost);
                        SetCellValue(sheet, r, 7, cislo_vzorku[r].Mesto);
                        SetCellValue(sheet, r, 8, cislo_vzorku[r].datum_odberu);
                        SetCellValue(sheet, r, 9, cislo_vzorku[r].datum_validace);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Kills Excel processes that have no main window and an empty title before the workbook is
        /// opened. Errors while listing or killing processes are ignored.
        /// </summary>
        public void CheckOpenExcel()
        {
            try
            {
                Process[] pl = Process.GetProcesses();
                foreach (Process p in pl)
                {
                    if (p.ProcessName.ToUpper() == "EXCEL" && p.MainWindowHandle == IntPtr.Zero && p.MainWindowTitle == "")
                    {
                        Log("Je otevřený EXCEL, zavírám jej ... ", _DEBUG_LEVEL.LOG);
                        p.Kill();
                        Log("HOTOVO", _DEBUG_LEVEL.LOG);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Splits a command line into items. Quoted text becomes one item, and spaces outside
        /// quotes are dropped rather than used as separators. For example, "app.exe" "%1" x gives
        /// app.exe, %1 and x, while unquoted a b gives the single item ab.
        /// </summary>
        public List<string> ParseOpts(string arguments)
        {
            List<string> result = new List<string>();

            string str = "";
            bool quoted = false;
            foreach (char c in arguments)
            {
                // An opening quote first saves any unquoted text collected so far. A closing quote
                // always adds the collected text, so "" adds an empty item.
                if (c == '\"')
                {
                    if (quoted == false)
                    {
                        quoted = true;
                        if (str != "")
                        {
                            result.Add(str);
                            str = "";
                        }
                    }
                    else
                    {
                        quoted = false;

                        result.Add(str);
                        str = "";
                    }
                }
                else
                {
                    if (c == ' ' && !quoted)
                        continue;

                    str += c.ToString();
                }
            }

            // Trailing unquoted text is added as the last item.
            if (str != "")
            {
                result.Add(str);
            }

            return result;
        }

        /// <summary>
        /// Sets the install button's text and tooltip from the registration state. If the
        /// registered command starts a different executable than this one, it re-registers this
        /// executable, restarting elevated first when not run as administrator. Any exception is
        /// fatal.
        /// </summary>
        public void InstallButtonUpdate()
        {
            try
            {
                shortcut_handler sc_handler = new shortcut_handler();

                string cmd;
                // The button offers removal when a command is registered under the menu name and
                // installation otherwise.
                if (sc_handler.GetExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME, out cmd))
                {
                    install_button.Content = "Odinstalovat";
                }
                else
                    install_button.Content = "Instalovat";


                // check if program is registered as the context handler and if not reinstall
                // nekdy reinstall nutny kdyz je program presunut
                string own_path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

                // zkontrolovat jestli je stejný jako cmd
                List<string> exec_parameters = ParseOpts(cmd ?? "");

                // With no registered command, cmd is null, giving an empty list, so nothing is
                // re-registered. The executable paths are compared case-insensitively.
                if (exec_parameters.Count > 0 && exec_parameters[0].ToUpper() != own_path.ToUpper())
                {
                    // Changing the registration needs administrator rights, so the program
                    // restarts itself with the runas verb and this instance shuts down.
                    if (!new security().IsAdministrator())
                    {
                        ProcessStartInfo runElevated = new ProcessStartInfo(own_path);
                        runElevated.Verb = "runas";

                        Process.Start(runElevated);
                        Application.Current.Shutdown();
                        return;
                    }

                    // A third item in the old command is kept as the trailing argument;
                    // AfterWindowShown reads the second command-line argument after the file as
                    // the SQL server.
                    if (exec_parameters.Count == 3)
                        sc_handler.SetExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME, "\"" + own_path + "\" \"%1\" " + exec_parameters[2]);
                    else
                        sc_handler.SetExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME, "\"" + own_path + "\" \"%1\"");
                }

                if (new security().IsAdministrator())
                {
                    install_button.ToolTip = null;
                }
                else
                {
                    install_button.Foreground = Brushes.Goldenrod;
                    // Shows the administrator hint even while the button is disabled, as it is
                    // when a file was passed on the command line.
                    ToolTipService.SetShowOnDisabled(install_button, true);
                    install_button.ToolTip = "Je potřeba pustit program jako administrátor!";
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, true);
            }
        }

        /// <summary>
        /// Runs once from Window_Activated. It sets the connection settings and button states, then
        /// either waits for a manual file choice or processes the file given as the first argument.
        /// Any exception, including a missing file, is shown and ends the program.
        /// </summary>
        private void AfterWindowShown()
        {
            // pokud je napsaný  přímo tak pak se zobrazí file picker atd.
            // drag drop nebo pravy klik
            try
            {

                DoEvents();

                // Default server and login; a second command-line argument replaces the server
                // below.
                sql_conn_struct.server = "sql-server.example";
                sql_conn_struct.password = "<sql_password>";
                sql_conn_struct.user_name = "<sql_user>";

                this.Title = APPLICATION_TITLE;
                InstallButtonUpdate();

                // With no arguments the user picks a file with the load button and starts
                // processing from the enabled process button.
                if (App.Args.Length == 0)
                {
                    process_button.IsEnabled = false;
                    load_button.IsEnabled = true;

                    // pockez, jestli uzivatel stiskne Nacist
                    return;
                }

                if (App.Args.Length != 0) // pokud zadano tak nelze program instalovat
                    install_button.IsEnabled = false;

                // The first argument is the workbook path, as in the context-menu command, where
                // "%1" is the clicked file.
                if (App.Args.Length >= 1)
                    excel_file_name = App.Args[0];

                if (App.Args.Length >= 2)
                    sql_conn_struct.server = App.Args[1];


                // Checked here so a wrong path ends the program with a clear message before Excel
                // is started.
                if (File.Exists(excel_file_name)) { /* ok */ }
                else
                {
                    throw new Exception("Soubor " + excel_file_name + " neexistuje!");
                }

                DoEvents();
                Main();
            }
            catch(Exception ex)
            {
                ShowError("Nepodařilo se načíst soubor Excel:\n"+excel_file_name +"\n" +  ex.Message, true);
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// After a file is chosen, the load button is disabled and processing can be started.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OpenExcelFileDialog())
            {
                load_button.IsEnabled = false;
                process_button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Set on first activation so AfterWindowShown is not run again when the window regains
        /// focus.
        /// </summary>
        private bool _w_activated = false;
        private void Window_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Processes excel_file_name from start to finish on the UI thread. It works on a copy so
        /// the source workbook is never changed.
        /// </summary>
        public void Main()
        {
            try
            {
                // create new file & work with it
                string processed_file = Path.GetDirectoryName(excel_file_name) + @"\" + Path.GetFileNameWithoutExtension(excel_file_name) + "_PROCESSED" + Path.GetExtension(excel_file_name);
                // For C:\data\run.xlsx the copy is C:\data\run_PROCESSED.xlsx; an older copy with
                // that name is deleted and replaced.
                if (File.Exists(processed_file))
                    File.Delete(processed_file);

                File.Copy(excel_file_name, processed_file);
                // The copy keeps the source's creation time, as OpenExcelFile takes the year from it.
                File.SetCreationTime(processed_file, File.GetCreationTime(excel_file_name));
                excel_file_name = processed_file;


                process_button.IsEnabled = false;
                close_button.IsEnabled = false;

                // Hidden Excel instances are removed before a new one is started for this file.
                CheckOpenExcel();

                Log("Oteviram soubor: " + excel_file_name + " ...", _DEBUG_LEVEL.LOG);
                // Each failing step calls ShowError with shutdown, which ends the process, so a
                // later step never runs on incomplete data.
                if (!OpenExcelFile(excel_file_name))
                {
                    ShowError("Nepodařilo se otevřít: " + excel_file_name, true);
                }
                Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                Log("Hledám čísla vzorků v EXCEL souboru ...", _DEBUG_LEVEL.LOG);
                if (!FindSampleNumbers(excelWorkSheet))
                {
                    ShowError("Nepodařilo se najít čísla vzorků.", true);
                }
                Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                if (!ReadSQL())
                {
                    ShowError("Chyba při spojení na SQL server.", true);
                }

                Log("Aktualizuju EXCEL ...", _DEBUG_LEVEL.LOG);
                if (!UpdateColumns(excelWorkSheet))
                {
                    ShowError("Chyba při aktualizaci EXCELu.", true);
                }
                Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                Log("Formátuju sloupce v  EXCELu ...", _DEBUG_LEVEL.LOG);
                // Formatting runs after the values are written, so the auto-fit calls size rows
                // and columns to the filled text.
                ArrangeColumns(excelWorkSheet);
                Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                Log("Ukládám soubor: " + excel_file_name + " ...", _DEBUG_LEVEL.LOG);
                // Closing saves the processed copy, since CloseExcel closes the workbook with
                // saving enabled.
                CloseExcel();
                Log(" HOTOVO", _DEBUG_LEVEL.LOG);

                close_button.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ShowError("Vyskytla se chyba: "+ex.Message,true);
            }
        }

        /// <summary>
        /// Starts the same processing as a command-line run, on the file chosen in the dialog.
        /// </summary>
        private void button2_Copy_Click(object sender, RoutedEventArgs e)
        {
            Main();
        }

        private void close_button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Toggles the context-menu registration. Without administrator rights it only restarts the
        /// program elevated and closes this instance.
        /// </summary>
        private void install_button_Click(object sender, RoutedEventArgs e)
        {
            string own_path = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

            if (!new security().IsAdministrator())
            {
                ProcessStartInfo runElevated = new ProcessStartInfo(own_path);
                runElevated.Verb = "runas";

                // Cancelling the elevation prompt throws; the window then stays open.
                try
                {
                    Process.Start(runElevated);
                    App.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            }
            else
            {
                shortcut_handler sc_handler = new shortcut_handler();

                string cmd = "";
                // An existing entry is deleted; otherwise the command is registered as this
                // executable followed by "%1", with no server argument.
                if (sc_handler.GetExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME, out cmd))
                {
                    sc_handler.DeleteExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME);
                }
                else
                {
                    sc_handler.SetExtensionCommand("xlsx", EXCEL_CONTENT_MENU_NAME, "\"" + own_path + "\" \"%1\"");
                    InstallButtonUpdate();
                }

                InstallButtonUpdate();
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Defers startup work to the first activation, when the window is shown, so the log and
        /// buttons are visible while the file is processed.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (!this._w_activated)
            {
                this._w_activated = true;
                AfterWindowShown();
            }
        }
    }
}
