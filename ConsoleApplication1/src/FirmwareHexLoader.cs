/*
 * Reads an Intel HEX file twice and writes a command-style binary file plus a checksum file into a
 * given folder. Check_Length sums data-record byte counts per segment, closing a segment at each
 * end record, and builds the memory maps in g_mem. ConvertHexToBinary streams the file again.
 * Header lines become text, and Set_Change_Binary decodes data records into the current block.
 * Each end record copies its block out after checking the size against the first pass. A closing
 * line ends the output, whose 16-bit byte sum goes to the check file. The passes share instance
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ConsoleApplication1
{
    class FirmwareHexLoader
    {


        private const string D_HEX_RECORD_DATA = "00";                  //データレコード：ファイル途中のデータ部分が入っている類型
        private const string D_HEX_RECORD_END = "01";                   //エンドレコード：ファイル末尾の定型部分
        private const string D_HEX_RECORD_ADDR = "02";                  //拡張セグメントアドレス
        private const string D_HEX_RECORD_LINEAR = "04";                //リニアアドレスレコード

        private const string D_HEX_RECORD_ST_LINEAR = "05";                //リニアアドレススタートレコード

        private const int ERR_LENGTH = 4;                               // ERROR:Length
        private const int ERR_NAME = 3;                                 // ERROR:File Name <> Setting
        private const int ERR_BUFF = 2;                                 // ERROR: Data Buff


        private const char D_HEX_MARK_PARCENT     = '%';                //コメント
        private const char D_HEX_MARK_COMMENT   = '!';                //コメント
        private const char D_HEX_MARK_DATA          = ':';                //データレコード

        private const int D_REC_DATA_DATA_POS       = 8;                // Intel Hex Data record data top position
        private const int D_REC_DATA_SEG_ADDR_POS   = 8;
        private const int D_REC_DATA_ADDR_SIZE      = 4;                // Intel Hex Data record address size
        private const int D_REC_DATA_ST_ADDR_SIZE   = 8;                // Intel Hex Data record address size



        private const int D_REC_DATA_WR_ADDR_POS    = 2;                // data write address position
        private const int D_REC_DATA_NUM_SIZE       = 2;                // Intel Hex Data record num data size

        private const byte D_CHANGE_HEX_VALUE           = 16;           // Change for hex num
        private const int D_BIT_SHIFT_4             = 4;
        private const int D_BIT_SHIFT_16            = 16;
        /// <summary>
        /// Set by Analysis_FileDataRecord on an end record and cleared once that block has been
        /// written out.
        /// </summary>
        private bool data_end_record                    = false;

        /// <summary>
        /// Address of the first data byte after a type 04 record, captured by Set_Change_Binary
        /// while linear_flg is set and written as the segment's start address.
        /// </summary>
        private uint str_addr                           = 0;
        private uint g_now_addr                         = 0U;           // Data now address
        /// <summary>
        /// Added to every data record's 16-bit address: a type 04 value shifted left 16, or a type
        /// 02 value shifted left 4 plus the last type 04 offset.
        /// </summary>
        private uint g_offset                           = 0;            // upper address class     // STATIC ADDR
        /// <summary>
        /// Last type 04 offset, kept so a later type 02 record adds to it instead of replacing it.
        /// </summary>
        private uint g_offset_upper                     = 0;            // upper address class
        /// <summary>
        /// True once Check_Length has counted a data record.
        /// </summary>
        private bool data_path                          = false;        // data Compare Flg
                                                                        // #comma5に必要
        private string F_name                           = "";

        private string start_addr                       = "";
        private string start_addr2                      = "";
        private string dat_length                       = "";
        /// <summary>
        /// Per-segment byte counts from Check_Length, each eight hex digits followed by ';'; every
        /// segment header consumes one entry from the front.
        /// </summary>
        private string All_Length                       = "";
        /// <summary>
        /// True only when the file name was typed at the prompt; then line numbers of records not
        /// stored are echoed.
        /// </summary>
        private bool rec_result                         = true;         // #comma5に必要

        private bool g_now_wr_flash;
        /// <summary>
        /// When true, Set_Change_Binary stores record bytes; when false, it only adds the count to
        /// a running total. Many branches set or clear it, so its value depends on the order in
        /// which records arrive.
        /// </summary>
        private bool for_write_data;
        private bool linear_flg;
        private bool seg_addr_flg;
        /// <summary>
        /// Set when a type 04 record follows data, so the next record is stored by the early path
        /// in the data-line handler.
        /// </summary>
        private bool rec_data_04_handle;
        /// <summary>
        /// Index of the block receiving data in the second map, advanced after each end record;
        /// with g_mem_block_num blocks per map, a ninth segment fails with the buffer error.
        /// </summary>
        private int g_now_memmap_block;
        /// <summary>
        /// 3,145,728 bytes (3 MiB): the most of the output file read back for the checksum, and the
        /// amount added to g_snd_prg_size per written block.
        /// </summary>
        private int g_snd_byte_file=3145728;                            // BLOCK送信容量
        private int g_snd_prg_size;

        /// <summary>
        /// Used as the g_mem index for the end-record handler, so it selects the second map.
        /// </summary>
        private int firm_mode                           = 1;            // 1:OSソフト
        /// <summary>
        /// Grows by each data record's byte count during Check_Length.
        /// </summary>
        private uint binary_block_size                  = 0;            // 論理ブロックサイズ
        /// <summary>
        /// Blocks per memory map, also the loop bound in ReSet_MemBlockInfo.
        /// </summary>
        private int g_mem_block_num                     = 8;            // ブロック数

        /// <summary>
        /// Extent of the current block after its last write, from its start address to the end of
        /// its highest record; the end-record handler copies this many bytes out.
        /// </summary>
        private uint all_bin                            = 0;            // binファイルのサイズを入れる

        /// <summary>
        /// 16-bit sum, so it wraps modulo 65536.
        /// </summary>
        private ushort CheckSum                         = 0;            // サムを入れる
        private Mem_Map g_mem_boot;
        private Mem_Map g_mem_firm;                       // make memory map

        /// <summary>
        /// Holds two boxed uints until Check_Length replaces them with the two maps; a cast to
        /// Mem_Map before then would throw InvalidCastException.
        /// </summary>
        private object[] g_mem;

        //■拡張セグメントアドレス読みこみ
        private bool Hex_RecordAddr_Func(ref string addr_record)                //■refは参照
        {
            string str_offset;
            uint tmp_offset;
            bool ret_bool = true;

            try
            {
                // Expects the record without ':', so the four segment digits sit at index 8.
                // Segment 1000 gives 0x1000 << 4 = 0x10000, added to the last type 04 offset. A
                // short or non-hex record is reported, g_offset is left unchanged and false is
                // returned.
                str_offset = addr_record.Substring(D_REC_DATA_SEG_ADDR_POS, D_REC_DATA_ADDR_SIZE);
                tmp_offset = Convert.ToUInt32(str_offset, D_CHANGE_HEX_VALUE);
                g_offset = g_offset_upper + (tmp_offset << D_BIT_SHIFT_4);
            }

            catch (Exception Exp)
            {
                ret_bool = false;
                Console.WriteLine("{0} Exception caught.", Exp);
            }

            return ret_bool;
        }

        //■上位アドレスをセットする
        private bool Hex_RecordAddrLinear_Func(ref string addr_record)         //refは参照
            //■リニアアドレスレコードフォーマット（HEXレコードフォーマット拡張）
        {
            string str_offset;
            uint tmp_offset;
            bool ret_bool = true;

            try
            {
                // 0800 gives g_offset 0x08000000; storing it in g_offset_upper too lets later type
                // 02 records build on it.
                str_offset = addr_record.Substring(D_REC_DATA_SEG_ADDR_POS, D_REC_DATA_ADDR_SIZE);
                tmp_offset = Convert.ToUInt32(str_offset, D_CHANGE_HEX_VALUE);
                g_offset = tmp_offset << D_BIT_SHIFT_16;
                g_offset_upper = g_offset;
            }
            catch (Exception Exp)
            {
                ret_bool = false;
                Console.WriteLine("{0} Exception caught.", Exp);
            }
            return ret_bool;
        }


        //■開始アドレスをセットする
        private bool Hex_StLinearAddr_Func(ref string addr_record)              //refは参照
        {
            string tmp_offset;
            bool ret_bool   = true;

            try
            {
                // Eight digits at index 8 form the whole 32-bit value, so 0000ABCD gives 0xABCD.
                tmp_offset      = addr_record.Substring(D_REC_DATA_SEG_ADDR_POS, D_REC_DATA_ST_ADDR_SIZE);
                g_now_addr      = Convert.ToUInt32(tmp_offset, D_CHANGE_HEX_VALUE);
            }
            catch (Exception Exp)
            {
                ret_bool = false;
                Console.WriteLine("{0} Exception caught.", Exp);
            }


            return ret_bool;
        }


        //■読みこんだデータ行のレコードタイプを解析
        private bool Analysis_FileDataRecord(ref string data_record)        //■refは参照
        {
            string record_type;
            bool ret_bool;
            ret_bool = true;
            // Expects the line without ':' and checksum, so the type is at index 6; Check_Length
            // reads raw lines and uses index 7.
            record_type = data_record.Substring(6, 2);                      //7-8文字目のtypeを判定
            // A type not listed matches no case: flags stay as they were and the result is true.
            switch (record_type)
            {
                case D_HEX_RECORD_DATA:
                    for_write_data = true;
                    break;

                case D_HEX_RECORD_ADDR:
                    for_write_data = false;
                    seg_addr_flg = true;
                    ret_bool = Hex_RecordAddr_Func(ref data_record);
                    // Type 02 and 04 records return false whatever their parse result;
                    // ConvertHexToBinary checks the result only after an end record, where it is
                    // true.
                    ret_bool = false;
                    break;
            //■リニアアドレスレコード
                case D_HEX_RECORD_LINEAR:
                    for_write_data = false;
                    linear_flg = true;

                    ret_bool = Hex_RecordAddrLinear_Func(ref data_record);
                    ret_bool = false;
                    break;
            //■リニアアドレススタートレコードかどうか判定
                case D_HEX_RECORD_ST_LINEAR:
                    ret_bool = Hex_StLinearAddr_Func(ref data_record);
                    ret_bool = true;
                    for_write_data = false;
                    break;
            //■エンドレコード
                case D_HEX_RECORD_END: //end recode
                    // With firm_mode 1 this moves the second map's current block from write to
                    // stage; the bytes are output by ConvertHexToBinary.
                    Hex_EndRecord_Format(firm_mode);
                    data_end_record = true;
                    for_write_data = false;
                    ret_bool = true;
                    break;
            }
            return ret_bool;
        }

        /// <summary>
        /// Same computation as the ref overload, with the string passed by value.
        /// </summary>
        private bool Hex_RecordAddr_Func(string addr_record)
        {
            string str_offset;
            uint tmp_offset;
            bool ret_bool = true;

            try
            {
                str_offset = addr_record.Substring(D_REC_DATA_SEG_ADDR_POS, D_REC_DATA_ADDR_SIZE);
                tmp_offset = Convert.ToUInt32(str_offset, D_CHANGE_HEX_VALUE);
                g_offset = g_offset_upper + (tmp_offset << D_BIT_SHIFT_4);
            }

            catch (Exception Exp)
            {
                ret_bool = false;
                Console.WriteLine("{0} Exception caught.", Exp);
            }

            return ret_bool;
        }


        //■各データブロックの長さを集計する
        private void Check_Length(ref string path,ref string All_Length)
        {
            string text;
            // First pass, opened with sharing so another process may hold the file open; a missing
            // file makes FileStream throw.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader sr = new StreamReader(fs);

            for_write_data  = false;
            data_path       = false;                //■データファイルかのフラグ

            int rec_length;

            uint osize      = 0;                    // 旧合計のセルのサイズ
            uint tsize      = 0;                    // 合計のセルのサイズ



                // ファームによってメモリーマップを再構成して、
                // 上書き更新時には、コピーしたMemoryマップの情報を書き換える

                g_mem_boot = new Mem_Map(g_mem_block_num);
                g_mem_firm = new Mem_Map(g_mem_block_num);
                g_now_memmap_block = 0;

                // Both maps get g_mem_block_num blocks with no buffers yet, and data goes into the
                // second. Later casts of g_mem elements to Mem_Map depend on this assignment.
                g_mem = new object[2];
                g_mem[0] = g_mem_boot;
                g_mem[1] = g_mem_firm;


                while ((text = sr.ReadLine()) != null)
            {
                if (text != "")
                {
                    char mark;
                    uint data;

                    mark = text[0];
                    switch (mark)
                    {
                        case D_HEX_MARK_DATA:       //データレコード
                            // Check_Record returns 0 for data records, 1 for end records and 2, 4
                            // or 5 for address records; address records contribute nothing here. A
                            // ':' line shorter than nine characters throws.
                            rec_length = Check_Record(ref text, ref tsize);
                            if ((rec_length != 4) &&            // リニアアドレス
                                (rec_length != 2) &&            // 拡張セグメントアドレス
                                (rec_length != 5)               // リニアアドレススタート
                                )
                            {
                                if ((rec_length == 1) ||        // エンドレコード
                                    ((rec_length == 2) && 
                                    (data_path == true)))
                                {
                                    // An end record closes a segment whose size is the bytes
                                    // counted since the previous end: 300 bytes gives 12c, padded
                                    // to 0000012c; and later uppercased.
                                    data = tsize - osize;
                                    osize = tsize;

                                    string fc = System.Convert.ToString(data, D_CHANGE_HEX_VALUE);

                                    for (int i = fc.Length; i < 8; i++)
                                    {
                                        fc = "0" + fc;
                                    }
                                    All_Length = All_Length + fc + ";";
                                }
                                else
                                {
                                    // Data records, and types Check_Record does not know, are
                                    // counted here.
                                    int mem_mode = 1;       // ファイル
                                    uint addr;
                                    uint rec_size;
                                    string hex_s1;
                                    // Keeps the count, address and type fields without ':'.
                                    hex_s1 = text.Substring( 1, 8 );
                                    for_write_data = false;        // 書き込みはＦａｌｓｅ
                                    text = text.Substring(1, 2);

                                    string len_text;                  //半角1,2文字になった時点で代入
                                    len_text = text;

                                    try                                 //■tryとは例外処理意例外が発生した可能性のある処理
                                    {
                                        // Convert.ToInt32 with base 16 accepts the 0x prefix; the
                                        // value goes back to a decimal string, so 10 becomes 16.
                                        text = Convert.ToInt32("0x" + text, D_CHANGE_HEX_VALUE).ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reached only when the count field is not plain hex.
                                        text = BigToSmall(len_text);
                                    }

                                    //文字→数値変換
                                    rec_size = (uint)Convert.ToInt32(text);


                                    addr = 0;
                                    // for_write_data was cleared above, so Set_Change_Binary only
                                    // adds the count to addr, and nothing is stored in a block
                                    // during this pass.
                                    Set_Change_Binary(hex_s1, ref addr, mem_mode);
                                    binary_block_size += addr;


                                    Pic_Sum(ref tsize, rec_size);
                                    data_path = true;
                                }
                            }
                            break;
                    }
                }
            }

            // Left true for the first records of the main pass.
            for_write_data = true;
            fs.Close();
        }

        public bool ConvertHexToBinary(ref string file_name, ref string TempPath)
        {
            uint mem_block = 0;
            uint block_num = 1;

            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ASCII");

            // Placeholder contents; Check_Length below replaces g_mem with the two memory maps
            // before anything casts it to Mem_Map.
            g_mem = new object[2];
            g_mem[0] = mem_block;
            g_mem[1] = block_num;

            bool ret_bool = false;
            uint line_num = 0;                          //データ行番号
            bool file_end = false;                      // set by the closing line

            // i records what came last: 2 at file start, 0 after a '!' or '%' line, 1 after a data
            // line. c becomes 1 after a '!' line and 2 once the first '%' line after it has gone
            // to the check file.
            int i = 2;
            int c = 0;

            byte[] ENTER_CODE;

            ENTER_CODE = new byte[] { 0x0D, 0x0A }; //二文字改行コード
            byte[] ENTER_CODE2 = new byte[] { 0x0D, 0x0A, 0x0D, 0x0A }; //改行コード２つ
            byte[] COMMAND = new byte[] { 0x23, 0x63, 0x6F, 0x6D, 0x6D, 0x61, 0x6E, 0x64, 0x0D, 0x0A }; //#command
            byte[] COMMAND_END = new byte[] { 0x23, 0x65, 0x6E, 0x64, 0x0D, 0x0A }; //#end

            byte[] SPLIT_LEFT = new byte[] { 0x20, 0x26 }; //スペース＆

            byte[] start_rec = new byte[] { 0x23, 0x62, 0x69, 0x6E, 0x20, 0x24 }; //#bin $

            byte[] COMMAND_END2 = new byte[] { 0x0D, 0x0A, 0x0D, 0x0A, 0x23, 0x65, 0x6E, 0x64, 0x0D, 0x0A }; //#改行改行end改行
            byte[] rec_end = new byte[] { 0x23, 0x45, 0x4F, 0x46 }; //#EOF

            string F_name = file_name;                  //.HEXのpath
            string data_str = "";
            string B_name = "";

            // A non-empty name comes from the command line. An empty one is prompted for on the
            // console and given the .HEX extension, and only in that mode are line numbers echoed.
            if (file_name != "")
            {
                rec_result = false;  // #comma5に必要
                B_name = Path.GetFileNameWithoutExtension(file_name);      // ファイル名の抽出
            }
            else
            {
                rec_result = true;   // #comma5に必要
                Console.Write("Firmのファイル名を入力してください\n");
                B_name = Console.ReadLine();
                this.F_name = B_name;
                data_str = B_name + ".HEX";
                F_name = data_str;
            }

            // Must run before the main pass, which relies on the All_Length entries and memory
            // maps it builds.
            Check_Length(ref F_name, ref All_Length);           // フォーマット検査

            // Uppercased so entries compare equal to the uppercase sizes formatted at each end
            // record.
            string pstr = All_Length.ToUpper();
            All_Length = pstr;

            CheckSum        = 0;

            FileStream fs   = new FileStream(F_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader sr = new StreamReader(fs);


            string File_BIN_Name_Path = TempPath + @"FirmCheck.bin";        //■Binフォルダパス
            // Opened without truncation, closed and reopened through a BinaryWriter; Program
            // passes a newly created folder, so the file starts empty.
            FileStream fs2 = new FileStream(File_BIN_Name_Path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            fs2.Close();
            BinaryWriter write = new BinaryWriter(File.Open(File_BIN_Name_Path, FileMode.OpenOrCreate, FileAccess.Write));
            //■Binフォルダパス終わり

            string File_binary_firmware = TempPath + @"binary_firmware.bin";
            // Create truncates any earlier output; the handle is closed at once and the file
            // reopened through the BinaryWriter.
            FileStream fs3 = new FileStream(File_binary_firmware, FileMode.Create, FileAccess.ReadWrite);
            fs3.Close();
            BinaryWriter binary_firmware = new BinaryWriter(File.Open(File_binary_firmware, FileMode.OpenOrCreate, FileAccess.Write));

            try
            {
                while (!file_end && (data_str = sr.ReadLine()) != null && line_num >= 0)
                {
                    if ("" != data_str)
                    {              
                        switch (data_str[0])
                        {
                            // A '!' line starts the output with a command marker and the line
                            // itself; the same line goes to the check file.
                            case D_HEX_MARK_COMMENT:
                                i = 0;              //１行取られて、Hexの先頭行だったら
                                c = 1;
                                binary_firmware.Write(COMMAND);

                                byte[] write_text1 = enc.GetBytes(data_str);

                                binary_firmware.Write(write_text1);
                                binary_firmware.Write(ENTER_CODE);

                                write.Write(write_text1);
                                write.Write(ENTER_CODE);
                                break;

                            case D_HEX_MARK_PARCENT:             // % で始まっていたら
                                // After data, a '%' line gets its own command marker; right after
                                // a header line it is written as is. At file start (i == 2) it is
                                // not written at all.
                                if (i == 1)                 // データ行の後なら
                                {
                                    binary_firmware.Write(COMMAND);

                                    byte[] write_text2 = enc.GetBytes(data_str);
                                    binary_firmware.Write(write_text2);
                                    binary_firmware.Write(ENTER_CODE);
                                }
                                else if (i == 0)
                                {
                                    //■%に続く文字列をそのまま書く
                                    byte[] write_text3 = enc.GetBytes(data_str);
                                    binary_firmware.Write(write_text3);
                                    binary_firmware.Write(ENTER_CODE);
                                    // Only the first '%' line after a '!' line reaches the check
                                    // file.
                                    if (c == 1)
                                    {
                                        write.Write(write_text3);
                                        write.Write(ENTER_CODE);
                                        c = 2;
                                    }
                                }
                                i = 0;

                                break;

                            case D_HEX_MARK_DATA:                  //データ行を取ったら

                                //■末尾のチェックサム2文字を削る
                                Cut_Line(ref data_str, data_str.Length - 2, 2);

                                //■先頭の':'を削る
                                data_str = Cut_Line(ref data_str, 0, 1);
                                // Both cuts above changed data_str through ref:
                                // :10010000214601360121470136007EFE09D2190140 becomes
                                // 10010000214601360121470136007EFE09D21901, with the count at
                                // index 0, address at 2, type at 6 and data from 8.
                                string rec_str = data_str;
                                // Sets for_write_data and the address flags; an end record also
                                // sets data_end_record and moves the block to stage.
                                ret_bool = Analysis_FileDataRecord(ref rec_str);

                                int mem_mode = 1;
                                uint rec_total = 0;

                                //■エンドレコードまで来たらブロックのデータを書き出す
                                if (data_end_record)
                                {
                                    int block_mode = 1;
                                    // all_bin is the current block's address span after its last
                                    // write.
                                    uint bin_size = all_bin;
                                    int out_size = Convert.ToInt32(bin_size);
                                    byte[] out_data = new byte[out_size];

                                    string size_str = Convert.ToString(bin_size, D_CHANGE_HEX_VALUE);
                                    for (int k = size_str.Length; k < 8; k++)
                                    {
                                        size_str = "0" + size_str;
                                    }
                                    size_str = size_str.ToUpper();

                                    // A size that differs from the first pass's count for this
                                    // segment ends the process with the length error.
                                    if (size_str != dat_length)
                                    {
                                        Error_Check(ERR_LENGTH);
                                    }

                                    // Copies all_bin bytes from the start of the block, the
                                    // address of its first stored record, and writes them raw
                                    // after the header.
                                    Mem_Map out_mem = (Mem_Map)g_mem[block_mode];
                                    out_mem.GetMemMapData(ref out_data, 0, out_size, g_now_memmap_block);
                                    binary_firmware.Write(out_data);

                                    if (ret_bool)
                                    {
                                        g_snd_prg_size += g_snd_byte_file;
                                    }
                                    else
                                    {
                                        Error_Check(ERR_NAME);
                                        fs.Close();
                                        sr.Close();
                                        fs3.Close();
                                        binary_firmware.Close();
                                    }

                                    if (ret_bool)
                                    {
                                        // Marks the block done and moves on, so the next segment
                                        // starts a fresh block with its own start address.
                                        out_mem.SetUseStatus(g_now_memmap_block, Mem_Map.D_MEMMAP_USE_COMP);
                                        g_now_memmap_block++;
                                        binary_firmware.Write(COMMAND_END2);
                                        data_end_record = false;
                                    }
                                }

                                string rec_line = data_str;

                                if (i == 1)                 // データ行が続いているとき
                                {
                                    // The record right after a type 04 that followed data is
                                    // stored here, and the loop moves on. This skips the line
                                    // counter and the store below, so the record is not stored
                                    // twice.
                                    if (rec_data_04_handle && for_write_data)
                                    {
                                        for_write_data = true;
                                        Set_Change_Binary(rec_str, ref rec_total, mem_mode);
                                        Cut_Line(ref rec_line, 0, 8);
                                        rec_data_04_handle = false;
                                        continue;
                                    }

                                    // If that next record is not data, writing is forced on and it
                                    // is still passed to Set_Change_Binary.
                                    if (rec_data_04_handle && !for_write_data)
                                    {
                                        for_write_data = true;
                                        Set_Change_Binary(rec_str, ref rec_total, mem_mode);
                                        rec_data_04_handle = false;
                                    }

                                    if (seg_addr_flg)
                                    {
                                        seg_addr_flg = false;
                                    }
                                    else if (linear_flg)
                                    {
                                        // A type 04 here defers the address pickup to the next
                                        // record through rec_data_04_handle.
                                        rec_data_04_handle = true;
                                        linear_flg = false;
                                    }

                                    if (for_write_data)
                                    {
                                        // Ordinary data record: bytes go into the current block at
                                        // their address minus the block's start.
                                        Set_Change_Binary(rec_line, ref rec_total, mem_mode);
                                        Cut_Line(ref rec_line, 0, 8);
                                    }
                                }
                                else if (i == 0)            // コメント行の後の最初のデータ行
                                {
                                    // When the first record after a header is a type 04, the next
                                    // line is read directly, without the main loop's type check.
                                    // It is stored with linear_flg still set, so str_addr becomes
                                    // the segment's start address. Its checksum digits stay on,
                                    // which does not matter because Set_Change_Binary reads fields
                                    // by position and count.
                                    if (linear_flg)
                                    {
                                        Set_Change_Binary(rec_line, ref rec_total, mem_mode);

                                        //■次の行を読みこんで開始アドレスを取る
                                        data_str = sr.ReadLine();
                                        rec_line = Cut_Line(ref data_str, 0, 1);
                                        for_write_data = true;
                                        Set_Change_Binary(rec_line, ref rec_total, mem_mode);
                                        start_addr = Convert.ToString(str_addr, D_CHANGE_HEX_VALUE);
                                        linear_flg = false;
                                    }

                                    binary_firmware.Write(COMMAND_END);                 //#end

                                    // Takes the next eight-digit length from the front of
                                    // All_Length and drops it with its ';', so segments must come
                                    // in the same order as in the first pass.
                                    dat_length = All_Length.Substring(0, 8);
                                    All_Length = Cut_Line(ref All_Length, 0, 9);

                                    binary_firmware.Write(start_rec);                   //#bin $

                                    start_addr = start_addr.ToUpper();
                                    string pad_addr = start_addr;
                                    // Pads to eight digits. An even length gets 00 in front and k
                                    // skips ahead; an odd one gets one 0, as the first character
                                    // moves behind a new 0. ABCDE becomes 0ABCDE, then 000ABCDE;
                                    // longer strings stay as they are.
                                    for (int k = pad_addr.Length; k < 8; k++)            // 8桁まで先頭を0で埋める
                                    {
                                        if (pad_addr.Length % 2 == 0)
                                        {
                                            pad_addr = D_HEX_RECORD_DATA + pad_addr;
                                            k++;
                                        }
                                        else
                                        {
                                            string head = "0";
                                            head += pad_addr.Substring(0, 1);
                                            pad_addr = Cut_Line(ref pad_addr, 0, 1);
                                            pad_addr = head + pad_addr;
                                        }
                                    }
                                    start_addr2 = pad_addr;

                                    // Header line: padded address, separator, length, then two
                                    // line breaks before the data.
                                    binary_firmware.Write(enc.GetBytes(start_addr2));
                                    binary_firmware.Write(SPLIT_LEFT);
                                    binary_firmware.Write(enc.GetBytes(dat_length));
                                    binary_firmware.Write(ENTER_CODE2);

                                    for_write_data = false;
                                }
                                else if (i == 2)            // ファイル先頭のデータ行
                                {
                                    // At file start, the first record is passed with whatever
                                    // for_write_data the analysis set, so a type 04 is only
                                    // counted. The next line is then read directly, its ':' and
                                    // checksum are cut, and it is stored to obtain str_addr for
                                    // the header. If the file ends there, ReadLine returns null
                                    // and Cut_Line throws.
                                    Set_Change_Binary(rec_line, ref rec_total, mem_mode);

                                    //■次の行を読みこんで開始アドレスを取る
                                    data_str = sr.ReadLine();
                                    rec_line = Cut_Line(ref data_str, 0, 1);
                                    string rec_tail = Cut_Line(ref rec_line, rec_line.Length - 2, 2);
                                    for_write_data = true;
                                    Set_Change_Binary(rec_line, ref rec_total, mem_mode);
                                    start_addr = Convert.ToString(str_addr, D_CHANGE_HEX_VALUE);

                                    dat_length = All_Length.Substring(0, 8);
                                    All_Length = Cut_Line(ref All_Length, 0, 9);

                                    binary_firmware.Write(start_rec);                   //#bin $

                                    start_addr = start_addr.ToUpper();
                                    string pad_addr = start_addr;
                                    for (int k = pad_addr.Length; k < 8; k++)            // 8桁まで先頭を0で埋める
                                    {
                                        if (pad_addr.Length % 2 == 0)
                                        {
                                            pad_addr = D_HEX_RECORD_DATA + pad_addr;
                                            k++;
                                        }
                                        else
                                        {
                                            string head = "0";
                                            head += pad_addr.Substring(0, 1);
                                            pad_addr = Cut_Line(ref pad_addr, 0, 1);
                                            pad_addr = head + pad_addr;
                                        }
                                    }
                                    start_addr2 = pad_addr;

                                    binary_firmware.Write(enc.GetBytes(start_addr2));
                                    binary_firmware.Write(SPLIT_LEFT);
                                    binary_firmware.Write(enc.GetBytes(dat_length));
                                    binary_firmware.Write(ENTER_CODE2);

                                    Cut_Line(ref rec_tail, 0, 8);
                                    for_write_data = false;
                                }

                                // Any ':' line moves the state to after-data.
                                i = 1;
                                line_num++;

                                if (!for_write_data && rec_result)
                                {
                                    Console.Write(line_num + "\n");
                                }
                                break;

                            default:

                                // Any other non-empty line ends the output: the line, end marker
                                // and EOF marker are written, then the file is closed and read
                                // back for its checksum. Lines after it are not read.
                                byte[] write_text4 = enc.GetBytes(data_str);
                                binary_firmware.Write(write_text4);
                                binary_firmware.Write(ENTER_CODE);
                                binary_firmware.Write(COMMAND_END);                 //#end
                                binary_firmware.Write(rec_end);                     //#EOF
                                binary_firmware.Write(ENTER_CODE);

                                //これまでで書いた.binファイルのサム値取得
                                binary_firmware.Close();
                                BinaryReader sum_reader = new System.IO.BinaryReader(File.Open(File_binary_firmware, FileMode.Open, FileAccess.Read));
                                // Reads at most g_snd_byte_file bytes, so a longer file is only
                                // partly summed.
                                byte[] sum_bin_bef = sum_reader.ReadBytes(g_snd_byte_file);
                                sum_reader.Close();


                                //■サム値計算
                                for (int n = 0; n < sum_bin_bef.Length; n++)
                                {
                                    // ushort addition wraps: a byte total of 0x1A2B3 leaves
                                    // 0xA2B3.
                                    CheckSum += sum_bin_bef[n];
                                }

                                string CCheckSum = System.Convert.ToString(CheckSum, D_CHANGE_HEX_VALUE);

                                // Padded to four digits, so 3f becomes 003F; a ushort never needs
                                // more than four hex digits, so the Substring keeps the whole
                                // value.
                                if (CCheckSum.Length < 4)           // 4桁以下だったら、先頭を0で埋める
                                {
                                    for (int m = CCheckSum.Length; m < 4; m++)
                                    {
                                        CCheckSum = "0" + CCheckSum;
                                    }
                                }

                                string T_CheckSum = CCheckSum.ToUpper();            //大文字にする
                                T_CheckSum = T_CheckSum.Substring(T_CheckSum.Length - 4, 4);   //後ろから4桁だけ取る

                                write_text4.Initialize();            //■バッファー初期化
                                // The check file ends with '@' and the four-digit sum.
                                write_text4 = enc.GetBytes("@" + T_CheckSum); //@の後にサム値


                                write.Write(write_text4);
                                write.Write(ENTER_CODE);

                                ret_bool = true;
                                sum_reader.Close();
                                write.Close();
                                file_end = true;
                                break;
                        }
                    }
                    else if (i == 0)                //空行の場合、改行を書く
                    {
                        // Blank lines are kept only right after a header line; elsewhere they are
                        // dropped.
                        binary_firmware.Write(ENTER_CODE);
                    }
                }      //whileエンド
            }
            finally
            {
                
                // Disposes the output writers even when a step throws; after the closing line they
                // are already closed, and disposing them again has no effect.
                if (binary_firmware != null) ((IDisposable)binary_firmware).Dispose();
                if (write != null) ((IDisposable)write).Dispose();
            }
            // Returns completed blocks to the stage state they had right after their end records.
            ReSet_MemBlockInfo(1);
            fs.Close();
            sr.Close();
            fs3.Close();

            // Result of the last record analysis, or true after the closing line; Program does not
            // read it.
            return ret_bool;
        } //////////////////////////終わり　ConvertHexToBinary


        #region binary
        //■binary化
        private bool Set_Change_Binary(string data_record, ref uint total_size, int mem_mode)   //data_recordに読みこんだText、total_sizeにデータ数を足す
        {
            string get_text;
            int get_size;
            uint low_addr;
            uint lAddr = 0;
            byte mem_offset = 0;                                                                   // 分割位置
            byte[] data_offset   = new byte[64];                                                   // 64
            bool ret_bool = true;
            // The argument is overwritten, so data always goes to the second map.
            mem_mode = 1;
            Mem_Map now_mem = (Mem_Map)g_mem[mem_mode];
            
            if (for_write_data)                                                                     // 書き込み可能なら
            {
                try
                {
                    //■先頭2文字がデータ数
                    get_text = data_record.Substring(0, D_REC_DATA_NUM_SIZE);
                    // The count is one hex byte, 0 to 255, but data_offset holds 64, so a longer
                    // record throws into the buffer error.
                    get_size = Convert.ToByte(get_text, D_CHANGE_HEX_VALUE);

                    //■続く4文字がアドレス下位
                    get_text = data_record.Substring(D_REC_DATA_WR_ADDR_POS, D_REC_DATA_ADDR_SIZE);
                    low_addr = Convert.ToUInt32(get_text, D_CHANGE_HEX_VALUE);
                    // Address 0010 with g_offset 0x08000000 gives 0x08000010.
                    low_addr += g_offset;                                                               //■上位アドレスを足す

                //　■リニアアドレスのときは開始アドレスとして保持
                if (linear_flg){ str_addr = low_addr; }

                //■データ部分の16進数文字列をバイトに変換
                mem_offset = D_REC_DATA_DATA_POS;
                for (int j = 0; j < get_size; j++)
                {
                    get_text = data_record.Substring(mem_offset, 2);
                    // Data pairs start at index 8; a byte offset covers 64 pairs, up to 8 + 128.
                    data_offset[j] = (byte)Convert.ToUInt32(get_text, D_CHANGE_HEX_VALUE);              //8から始まる２文字ずつ数値に変換

                    mem_offset += 2;

                }

                    if (for_write_data)
                    {
                        // Type 02 records only add their count; any other record that reaches
                        // here, address records included, is stored as data.
                        if (data_record.Substring(6, 2) != D_HEX_RECORD_ADDR)
                        {
                            // The first write to an unused block fixes its start address at this
                            // record's address, marks it written and allocates its 32 MiB buffer.
                            if (now_mem.GetUseStatus(g_now_memmap_block) == Mem_Map.D_MEMMAP_UNUSE)
                            {
                                now_mem.SetStartAddress(g_now_memmap_block, low_addr);           // set start_address
                                now_mem.SetUseStatus(g_now_memmap_block, Mem_Map.D_MEMMAP_WR);
                                now_mem.MakeMemMapArea(g_now_memmap_block);
                                all_bin = 0;
                            }

                            uint blockSize = now_mem.GetStorageSize(g_now_memmap_block) + (uint)get_size;
                            now_mem.SetStorageSize(g_now_memmap_block, blockSize);

                            // Offset inside the block: start 0x08000000 and record 0x08000010 give
                            // 16. An address below the start wraps the uint, so the copy throws
                            // and the buffer error follows.
                            lAddr = low_addr - now_mem.GetStartAddress(g_now_memmap_block);
                            // all_bin follows the block's address span, so a segment with a gap no
                            // longer matches the first pass's byte count.
                            all_bin = Math.Max(all_bin, lAddr + (uint)get_size);
                            now_mem.SetMemMapData(data_offset, (int)lAddr, get_size, g_now_memmap_block);


                        }
                        else
                        {

                            total_size = total_size + (uint)get_size;
                        }
                    }
                }
                catch
                {
                    // Any parse or copy failure ends the process through Error_Check.
                    Error_Check(ERR_BUFF);
                    ret_bool = false;
                }
            }
            else
            {
                // Counting only: the count field is added to total_size.
                get_text = data_record.Substring(0, D_REC_DATA_NUM_SIZE);
                get_size = Convert.ToByte(get_text, D_CHANGE_HEX_VALUE);
                total_size = total_size + (uint)get_size;
            }

            return ret_bool;
        }
        #endregion

        //■文字列から指定部分をカット
        private string Cut_Line(ref string data, int start, int count)
        {
            // Removes count characters from start, updating the caller's string through ref and
            // returning it; out-of-range positions throw ArgumentOutOfRangeException.
            data = data.Remove(start, count);
            return data;
        }


        //■各レコード情報を取る
        private int Check_Record(ref string data_record, ref uint data_length)
        {
            int ret_length  = 0;

            // Reads the raw line with ':', so the type is at index 7. Data records and unknown
            // types match no case, return 0 and leave for_write_data unchanged.
            string record_type = data_record.Substring(7, 2);              //':'付きの行の8-9文字目がレコードタイプ
            switch (record_type)
            { 
                case D_HEX_RECORD_LINEAR:
                        // Type 04 turns writing on during the first pass; the data branch in
                        // Check_Length clears it again.
                        for_write_data = true;

                        ret_length = 4;
                    break;

                //■データレコード以外は、メモリーブロック確保作業を行わない。
                case D_HEX_RECORD_ADDR:
                    for_write_data = false;
                    ret_length = 2;

                    break;
                //■エンドレコード
                case D_HEX_RECORD_END:  //01
                    for_write_data = false;
                        ret_length = 1;                                      // エンドレコードフォーマット

                    break;
                //■リニアアドレススタートレコード
                case D_HEX_RECORD_ST_LINEAR:
                    for_write_data = false;
                    ret_length = 5;
                    break;
            }
            return ret_length;
        }

        //■エンドレコードまできたら書き込み中のブロックを確定する
        private bool Hex_EndRecord_Format( int mem_mode)
        {
            Mem_Map now_mem;
            now_mem = (Mem_Map)g_mem[mem_mode];

            // Only a block in the write state moves to stage; an unused or finished block is left
            // alone, and the result is always true.
            if (Mem_Map.D_MEMMAP_WR == now_mem.GetUseStatus(g_now_memmap_block))
            {
                now_mem.SetUseStatus( g_now_memmap_block, Mem_Map.D_MEMMAP_STG);
            }


            return true;
        }

        //■BigToSmall
        private string BigToSmall(String hex_text)
        {
            
            // Fallback when the count field fails hex parsing. It compares the codes of the two
            // characters with fixed values and returns a fixed decimal string on a match.
            // Otherwise it returns the text unchanged, and the caller's decimal parse then throws.
            // Needs at least two characters.
            char[] C = hex_text.ToCharArray();
            byte readAddr1 = Convert.ToByte(C[0]);   //入力した文字を文字コードに変換
            byte readAddr2 = Convert.ToByte(C[1]);

            if (readAddr1 == 0x31)
            {
                hex_text = "16";
            }
            else
            {
                if (readAddr2 >= 0x41)
                {

                    switch (readAddr2)
                    {
                        case 0x41:
                            hex_text = "10";
                            break;
                        case 0x42:
                            hex_text = "11";
                            break;
                        case 0x43:
                            hex_text = "12";
                            break;
                        case 0x44:
                            hex_text = "13";
                            break;
                        case 0x45:
                            hex_text = "14";
                            break;
                        case 0x46:
                            hex_text = "15";
                            break;

                    }
                }
            }
            return hex_text;
        }

        //■データの和
        private void Pic_Sum(ref uint data_number, uint add_value) //ref参照
        {
            // uint addition, wrapping past 4 GiB.
            data_number = data_number + add_value;
        }
        //■メモリー初期化
        private void Init_MemMap(ref byte[] mem_map, int mem_size, byte set_val)
        {
            // Fills the first mem_size bytes; the array must be at least that long.
            for (int i = 0; i < mem_size; i++)
            {
                mem_map[i] = set_val;
            }
        }

        private void ReSet_MemBlockInfo(int mem_mode)
        {
            Mem_Map now_mem     = (Mem_Map)g_mem[mem_mode];

            // Moves every completed block back to stage; other states are untouched.
            for (int j = 0; j < g_mem_block_num; j++)
            {
                if (Mem_Map.D_MEMMAP_USE_COMP == now_mem.GetUseStatus(j))
                {
                    now_mem.SetUseStatus(j, Mem_Map.D_MEMMAP_STG);
                }
            }
        }

        private void ReInit_MemBlockInfo(int mem_mode)
        {
            Mem_Map now_mem = (Mem_Map)g_mem[mem_mode];

            // Refills allocated block buffers with 0xFF and resets all block metadata.
            now_mem.InitAllMemBlock();
        }

        //■エラーメッセージ
        private void Error_Check( int err)
        {
            string err_text    = "";
            switch (err)
            {
                case 1:
                    err_text     =  "BinaryData Output Error.";                                  
                    break;
                case ERR_BUFF:
                    err_text     =  "Address is Wrong or Break Buffer.";
                                   								
                    break;
                case ERR_NAME:
                    err_text     =  "FileName is Wrong.";
                                    							
                    break;
                case ERR_LENGTH:
                    err_text     =  "Data length is Wrong.";
                                    	
                    break;
                default:
                    err_text     =  "Error";
                                    				                                  
                    break;
            }
            // Prints the message and waits for a key so it stays visible.
            Console.Write(err_text);
            Console.Read();
			
            // Every error except a wrong name clears the second map first.
            if (err != ERR_NAME) 
            {
                ReInit_MemBlockInfo(1);
            }
			
            // Ends the process with the error number as its exit code, so no caller code after
            // Error_Check runs.
            Environment.Exit(err);
        }

    }//firm_record
}
