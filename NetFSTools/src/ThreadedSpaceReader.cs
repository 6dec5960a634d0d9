/*
 * Runs a background thread that reads a linear space from start to end in fixed-size chunks into a
 * small pool of buffers, while a consumer takes the filled buffers and hands them back for reuse.
 * Two semaphores count the free and the ready buffers, and each queue has its own lock. The reader
 * therefore waits while every buffer is full, and the consumer gets null after a 100 ms wait when
 * no buffer is ready. Start must be called before any buffer arrives; Pause, Resume and Stop act
 * through the running event and the stop flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;

namespace NetFSTools
{
    /// <summary> Reads a linear space in chunks on its own thread; the consumer takes ready buffers and hands them back </summary>
    public class ThreadedSpaceReader
    {
        public class SpaceReaderQueueElement
        {
            public Segment Buffer;
            public ulong SpacePosition;
        }
        public delegate void OnReaderProgressProc(ThreadedSpaceReader Reader, ulong BytesComplete);
        public delegate void OnReaderExceptionProc(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException);
        public event OnReaderProgressProc OnReaderProgress = null;
        public event OnReaderExceptionProc OnReaderException = null;

        ILinearSpace __Space;
        uint __ChunkSize;
        ulong __Position = 0;
        volatile bool __ReadComplete = false;
        volatile bool __Stopping = false;
        Thread __Thread;
        ManualResetEvent __Running = new ManualResetEvent(true);
        Queue<Segment> __FreeBuffers = new Queue<Segment>();
        Queue<SpaceReaderQueueElement> __ReadyBuffers = new Queue<SpaceReaderQueueElement>();
        /// <summary>
        /// __FreeCount starts at BufferCount and __ReadyCount at 0, both with BufferCount as their
        /// maximum. Releasing either one past that maximum makes Semaphore.Release throw, so each
        /// buffer must be handed back exactly once.
        /// </summary>
        Semaphore __FreeCount, __ReadyCount;

        public ThreadedSpaceReader(ILinearSpace Space, uint ChunkSize, int BufferCount = 3)
        {
            __Space = Space;
            __ChunkSize = ChunkSize;
            for (int i = 0; i < BufferCount; i++)
                __FreeBuffers.Enqueue(new Segment(ChunkSize));
            __FreeCount = new Semaphore(BufferCount, BufferCount);
            __ReadyCount = new Semaphore(0, BufferCount);
            __Thread = new Thread(__ReaderProc);
            __Thread.IsBackground = true;
        }

        public ulong CurrentReaderPosition
        {
            get { return __Position; }
        }

        //True when the whole space has been read and every ready buffer has been taken
        public bool ReadComplete
        {
            get
            {
                lock (__ReadyBuffers)
                    return __ReadComplete && __ReadyBuffers.Count == 0;
            }
        }

        public void Start() { __Thread.Start(); }
        /// <summary>
        /// Stop also sets the running event, so a paused reader thread wakes up and sees the stop
        /// flag.
        /// </summary>
        public void Stop() { __Stopping = true; __Running.Set(); }
        public void Pause() { __Running.Reset(); }
        public void Resume() { __Running.Set(); }

        //Returns the next buffer read, or null if none is ready yet
        public SpaceReaderQueueElement DequeueReadyBuffer()
        {
            if (!__ReadyCount.WaitOne(100))
                return null;
            lock (__ReadyBuffers)
                return __ReadyBuffers.Dequeue();
        }

        public void EnqueueFreeBuffer(Segment Buffer)
        {
            lock (__FreeBuffers)
                __FreeBuffers.Enqueue(Buffer);
            __FreeCount.Release();
        }

        void __ReaderProc()
        {
            while (__Position < __Space.Size && !__Stopping)
            {
                __Running.WaitOne();
                // The wait is timed so that the loop checks the stop flag every 100 ms while the
                // consumer holds every buffer.
                if (!__FreeCount.WaitOne(100))
                    continue;
                Segment Buffer;
                lock (__FreeBuffers)
                    Buffer = __FreeBuffers.Dequeue();
                // The last chunk can be shorter. For example, a 1000-byte space read in 384-byte
                // chunks gives reads of 384, 384 and 232 bytes, and the last read goes into a
                // 232-byte view of the buffer.
                uint Length = (uint)Math.Min(__ChunkSize, __Space.Size - __Position);
                if (Length < Buffer.Size)
                    Buffer = new Segment(Buffer, 0, Length);
                try
                {
                    __Space.ReadData(__Position, Length, Buffer);
                    SpaceReaderQueueElement Element = new SpaceReaderQueueElement();
                    Element.Buffer = Buffer;
                    Element.SpacePosition = __Position;
                    lock (__ReadyBuffers)
                        __ReadyBuffers.Enqueue(Element);
                    __ReadyCount.Release();
                }
                catch (Exception E)
                {
                    // When a read fails, the buffer goes back to the free pool and the position
                    // still advances below, so that chunk is skipped rather than retried.
                    EnqueueFreeBuffer(Buffer);
                    if (OnReaderException != null)
                        OnReaderException(this, __Position, Length, E);
                }
                __Position += Length;
                if (OnReaderProgress != null)
                    OnReaderProgress(this, __Position);
            }
            __ReadComplete = true;
        }
    }
}
