/*
 * Holds a fixed number of firmware memory blocks, each a 32 MiB byte buffer filled with 0xFF plus
 * a start address, a byte count and a usage state. The loader allocates a block on its first write
 * and copies record bytes in at offsets relative to the block's start address. At each end record
 * it copies the block out from offset zero. A block's state moves from unused to write on its
 * first write, to stage at its end record, to use-complete once output, and back to stage after
 * conversion. Buffers exist only after MakeMemMapArea, and no accessor checks the block index.
 */
using System;

namespace ConsoleApplication1
{
    class Mem_Map
    {

        //===============================================
        // Mamory mapping 1K Byte Size
        //===============================================
        private const uint  D_1K_BYTE_SIZE  = 1024;

        //===============================================
        //  Mapping attribute
        //===============================================
        public const int D_MEMMAP_UNUSE     = 0;                // Unuse Area
        public const int D_MEMMAP_WR        = 1;                // Write Area
        public const int D_MEMMAP_STG       = 2;                // Stage Area
        public const int D_MEMMAP_USE_COMP  = 3;                // Use complelte

        /// <summary>
        /// Size of every block buffer: 0x2000000 bytes, that is 32 MiB. MakeMemMapArea allocates
        /// this much per block, and InitAllMemBlock uses it as the fill length.
        /// </summary>
        private const int D_FIRM_MAP_SIZE = 0x2000000;                  // シングルバンクの最大容量

        // make memory map
        private S_MemoryMap[]   g_mem_block;                            // cell num of memory block
        private int             g_mem_block_num;                        // memory block num

        // memory allocation
        public Mem_Map(int make_block)
        {
            // A request for zero blocks still yields one, so index 0 is always valid; Program
            // passes zero and so gets a single block.
            if (make_block == 0)
            {
                make_block = 1;
            }

            g_mem_block_num = make_block;
            // The elements are structs, so the g_mem_block[i].field writes in this class change
            // the stored element in place; copying an element into a local first would lose the
            // change.
            g_mem_block = new S_MemoryMap[make_block];

            // Start addresses keep their default of 0 and buffers stay null; no memory is
            // committed until MakeMemMapArea runs for a block.
            for (int i = 0; i< make_block; i++)
            {
                g_mem_block[i].stg_size     = 0;
                g_mem_block[i].stg_size_1k  = 0;
                g_mem_block[i].use_state    = Mem_Map.D_MEMMAP_UNUSE;
            }
        }

        //===============================================
        // Memory Map initial
        //===============================================
        public void InitAllMemBlock()
        {
            // Resets every block's metadata but keeps allocated buffers, refilling them with 0xFF
            // so a reused block starts blank.
            for (int i = 0; i < g_mem_block_num; i++)
            {
                g_mem_block[i].start_addr   = 0;                    // star address
                g_mem_block[i].stg_size     = 0;                    // stage size
                g_mem_block[i].stg_size_1k  = 0;                    // stage size 1k
                g_mem_block[i].use_state    = D_MEMMAP_UNUSE;       // Usage

				// only blocks that were allocated are cleared
                if (g_mem_block[i].mem != null)
                {
                    InitMemMap(i, D_FIRM_MAP_SIZE, 0xff);
                }
            }
            return;
        }
        
        //===============================================
        // Memory Map initial
        //===============================================
        private void InitMemMap(int block_num, int mem_size, byte set_val)
        {
            // mem must already be allocated and at least mem_size long, otherwise indexing throws.
            for (int i = 0; i < mem_size; i++)
            {
                g_mem_block[block_num].mem[i] = set_val;
            }
        }


        // memory size
        private uint GetAllMemMapSize()
        {
            uint stg_size = 0;

            // Only blocks in the stage state count; unused, written or completed blocks add
            // nothing. The uint sum wraps past 4 GiB.
            for (int i = 0; i < g_mem_block_num; i++)
            {
                if (Mem_Map.D_MEMMAP_STG == g_mem_block[i].use_state)
                {
                    stg_size += g_mem_block[i].stg_size;
                }
            }

            return stg_size;
        }

        //===============================================
        // Memory Map Cell data get
        //===============================================
        public void GetMemMapData(ref byte[] data_buff, int data_pos, int get_size, int block_num)
        {
            // Copies get_size bytes from the block, starting at data_pos, into the start of
            // data_buff; Array.Copy throws if either range runs past its array or the block buffer
            // is null.
            Array.Copy(g_mem_block[block_num].mem, data_pos, data_buff, 0, get_size);
        }

        //===============================================
        // Memory Map Cell data set
        //===============================================
        public void SetMemMapData(byte[] data_buff, int mem_pos, int set_size, int block_num)
        {
            // Copies set_size bytes from the start of data_buff into the block at mem_pos; a
            // negative position or one past 32 MiB makes Array.Copy throw, which the loader turns
            // into its buffer error.
            Array.Copy(data_buff, 0, g_mem_block[block_num].mem, mem_pos, set_size);
        }

        //===============================================
        // Memory Map Cell make
        //===============================================
        public void MakeMemMapArea(int block_num)
        {
            // Any earlier buffer for this block is replaced and its contents lost; the 0xFF fill
            // makes bytes never written read back as 0xFF.
            g_mem_block[block_num].mem = new byte[D_FIRM_MAP_SIZE];
            InitMemMap(block_num, D_FIRM_MAP_SIZE, 0xff);
        }

        //===============================================
        // Memory Map Cell start_address Get
        //===============================================
        public uint GetStartAddress(int mem_num)
        {
            return g_mem_block[mem_num].start_addr;
        }

        //===============================================
        // Memory Map Cell start_address Set
        //===============================================
        public void SetStartAddress(int mem_num, uint addr)
        {
            g_mem_block[mem_num].start_addr = addr;
        }

        //===============================================
        // Memory Map Cell Status Get
        //===============================================
        public int GetUseStatus(int mem_num)
        {
            return g_mem_block[mem_num].use_state;
        }

        //===============================================
        // Memory Map Cell Status Set
        //===============================================
        public void SetUseStatus(int mem_num,int status)
        {
            g_mem_block[mem_num].use_state = status;
        }

        //===============================================
        // Memory Map Cell size Size
        //===============================================
        public uint GetStorageSize(int mem_num)
        {
            return g_mem_block[mem_num].stg_size;
        }

        //===============================================
        // Memory Map Cell size Size
        //===============================================
        public void SetStorageSize(int mem_num, uint size)
        {
            g_mem_block[mem_num].stg_size = size;
        }

        //===============================================
        // Memory Map Cell size 1k Size
        //===============================================
        private uint Get1kSize(int mem_num)
        {
            return g_mem_block[mem_num].stg_size_1k;
        }

        //===============================================
        // Memory Map Cell size 1k Size
        //===============================================
        private uint Cal1kSize(int mem_num)
        {
            // Rounds the byte count up to whole kilobytes: 2500 bytes gives 2 with remainder 452,
            // so 3. A zero size returns 0 and leaves the stored stg_size_1k untouched.
            uint mem_size       = g_mem_block[mem_num].stg_size;
            ushort stage_size1k  = 0;
            ushort modBuff      = 0;

            if (mem_size != 0)
            {
                // Cutting the quotient to 16 bits still holds the 32768 kilobytes of a full 32 MiB
                // block.
                stage_size1k    = (ushort)(mem_size/D_1K_BYTE_SIZE);
                modBuff         = (ushort)(mem_size%D_1K_BYTE_SIZE);
                if (modBuff != 0)
                {
                    stage_size1k++;
                }

                g_mem_block[mem_num].stg_size_1k = stage_size1k;
            }

            return stage_size1k;
        }

        //===============================================
        // Memory Map Cell
        //===============================================
        private struct S_MemoryMap
        {
            public uint     start_addr;                 // start address
            public int      use_state;                  // usage
            public uint     stg_size;                   // stage size
            public uint     stg_size_1k;                // stage size 1k
            public byte[]   mem;                        // memory area
        }

    }
}
