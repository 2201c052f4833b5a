/*
 * Converts the Intel HEX file named by the command-line arguments into an output folder chosen
 * under the temporary directory, then prints the tail of that folder's path. Any unhandled
 * exception is routed to a handler that prints a fixed message, waits for input and exits. Below a
 * fixed subfolder of the temp path, the first missing numbered folder from f000 to f098 is created
 * and handed to FirmwareHexLoader, which writes its two output files there. Every exit path
 * here returns 0, including errors; the converter's checked errors exit with their error number.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;

namespace ConsoleApplication1
{
    static class Program
    {
        static int Main(string[] args)
        {
            AppDomain currentDomain = System.Threading.Thread.GetDomain();
            // Registered first so that failures in folder creation or conversion reach
            // Application_UnhandledException.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(Application_UnhandledException);

            // Firmオープン
            // Firmサム値取得
            // Firmサイズ取得
            // 【指定フォルダに保持】

            bool t = false;

            int percent_all = 99;       //出力フォルダ番号の上限
            int firm_mode = 0;          //0:ファームウェア 1:OSソフト

            FirmwareHexLoader hex_loader = new FirmwareHexLoader();
            // With firm_mode 0 the constructor's zero-to-one rule gives a single block whose
            // buffer is never allocated here, so the later InitAllMemBlock only resets its
            // metadata.
            Mem_Map g_mem = new Mem_Map(firm_mode);

            string text = "";

            // Arguments are joined with a space after each, so a path with spaces that the shell
            // split apart is rebuilt; the trailing space is trimmed off, and no arguments leaves
            // text empty.
            foreach (string Arg in args)
            {
                text = text + Arg + " ";
            }
            text = text.Trim();

            {
                string path_cash;
                string path_data;

                path_cash = text;

                path_data = System.IO.Path.GetTempPath();//%TEMP%のパス取得
                path_data += "Zalnodor.KPT-100";            //%TEMP% + \Zalnodor.KPT-100を出力先に指定

                t = Directory.Exists(path_data);          //%TEMP%\Zalnodor.KPT-100がなければ

                // With no file argument the tool prints a message, waits for a key and returns 0
                // without touching the disk.
                if (text == "")
                {
                    percent_all = -1;
                    path_data   = "";
                    t = true;
                    {
                        Console.Write("Can't open this program file.");
                        Console.Read();
                        t = false;
                        return 0;
                    }
                }
                else
                {
                    if (t == false)
                    {
                        try                                      //%TEMP%\Zalnodor.KPT-100を作る
                        {
                            Directory.CreateDirectory(path_data);
                        }
                        catch (Exception exp)
                        {
                            Console.Write("Can't open the firmware file.");
                            t = false;
                            return 0;
                        }
                    }

                    // Tries f000 to f098 in order and stops at the first one that does not exist;
                    // reaching index 99 means all of them exist, and the tool gives up.
                    for (int y = 0; y <= percent_all; y++)
                    {
                        if (y < 10)
                        {                                     //%TEMP%\Zalnodor.KPT-100\f000から作る
                            // Both branches append a six-character segment such as \f007\ or
                            // \f042\, which the existing-folder branch strips off again.
                            path_data = path_data + "\\f00" + y.ToString() + "\\";
                        }
                        else if (y >= 10 && y < percent_all)
                        {
                            path_data = path_data + "\\f0" + y.ToString() + "\\";
                        }
                        else
                        {
                            Console.Write("Can't open the firmware file.");
                            t = false;
                            return 0;
                        }

                        t = Directory.Exists(path_data);      //%TEMP%\Zalnodor.KPT-100\%percentがなければ
                        if (t == false)
                        {
                            Directory.CreateDirectory(path_data); //%TEMP%\Zalnodor.KPT-100\%percentを作る
                            // Pushing y past the limit ends the loop with path_data still naming
                            // the new folder.
                            y = 100;
                        }
                        else                                  //あれば
                        {
                            var id_num = 0;
                            try
                            {
                                id_num = path_data.Length;
                                // Strips the six characters just appended, so the next pass builds
                                // on the base folder again: base\f003\ becomes base before f004 is
                                // tried.
                                path_data = path_data.Substring(0, id_num - 6);
                            }
                            catch (ArgumentOutOfRangeException exp)
                            {
                                Console.Write("Can't open the firmware file.");
                                t = false;
                                return 0;
                            }
                        }
                    }

                    // path_data ends with a separator, so the converter appends its file names
                    // directly.
                    hex_loader.ConvertHexToBinary(ref path_cash, ref path_data);
                    path_cash = "";

                    g_mem.InitAllMemBlock();
                }




                {

                    //■出力フォルダ名の表示
                    System.Console.OutputEncoding = System.Text.Encoding.Default;
					// Prints the last 0x15 characters of the chosen folder path; a shorter path
					// would make Substring throw into the unhandled-exception handler.
					System.Console.Write(path_data.Substring(path_data.Length - 0x15, 0x15));

                }
            }
            return 0;
        }

        //■未処理例外をコンソールに出力して終了
        public static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only Exception instances get the message; ShowErrorMessage then ends the process.
            Exception exception = e.ExceptionObject as Exception;

            if (exception != null)
            {
                Program.ShowErrorMessage(exception, "Can't open the firmware file.");
            }
        }


        /// <summary>
        /// Copies all of input to output in 32 KB chunks. input must be seekable, because its
        /// position is reset to the start before and after the copy so it can be read again.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];

            input.Position = 0;							//ストリームを先頭に戻している

            for (; ; )
            {
                int read = input.Read(buffer, 0, buffer.Length);  //バッファーの容量まで読み込む
                if (read <= 0)
                {
                    break;									//読み込むデータがなくなったら抜ける
                }
                output.Write(buffer, 0, read);              //読み込んだ分だけ書き込む
            }

            input.Position = 0;							//ストリームを先頭に戻している
        }


        //■エラーメッセージの出力先
        public static void ShowErrorMessage(Exception ex, string extraMessage)
        {
            Console.Write(extraMessage);
            // Waits for Enter so the message stays visible, then exits with code 0; the exception
            // details are never printed.
            Console.ReadLine();

            Environment.Exit(0);
        }

    }//クラス　Program
}//ネームスペース　ConsoleApplication1
