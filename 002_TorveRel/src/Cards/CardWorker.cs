/*
 * Base for card-family workers that read or write through a common connection routine. ReadData
 * and WriteData each switch the RF field off, wait 50 ms, connect to the stored Uid with one
 * retry, and run the subclass's ReadDataInternal or WriteDataInternal only if connected. The card
 * is disconnected in a finally block, even when the subclass throws.
 */
using System.Threading;
using TorveRel.Properties;
using TorveRel.Wrapper;
using Serilog;
using static TorveRel.Wrapper.Commands;

namespace TorveRel.Cards
{
    public abstract class CardWorker
    {
        public byte[] Uid { get; private set; }
        /// <summary>
        /// Holds the status of the latest ReadData or WriteData call; both methods share it.
        /// </summary>
        private Status _status;

        protected CardWorker(byte[] uid)
        {
            Uid = uid;
        }

        /// <summary>
        /// param is passed by ref so the subclass can hand back its updated metadata, as
        /// MifarePlusWorker does with the block data it read.
        /// </summary>
        public Status ReadData(ref object param)
        {
            try //disconnect cad on any exception
            {
                RfcomSetRfOff();
                Thread.Sleep(50);

                _status = CardConnect(out var cardInfo, Uid);

                // A single retry with the same Uid; there is no third attempt.
                if (Status.Ok != _status)
                {
                    _status = CardConnect(out var _, Uid);
                }
                if (Status.Ok == _status)
                {
                    _status = ReadDataInternal(ref param);
                }

                return _status;
            }
            finally
            {
                CardDisconnect();
            }
        }

        public Status WriteData(in object param)
        {
            try
            {
                RfcomSetRfOff();
                Thread.Sleep(50);

                _status = CardConnect(out var cardInfo, Uid);

                if (Status.Ok != _status)
                {
                    _status = CardConnect(out var _, Uid);
                }
                if (Status.Ok == _status)
                {
                    _status = WriteDataInternal(param);
                }

                return _status;
            }
            finally
            {
                CardDisconnect();
            }
        }

        protected abstract Status WriteDataInternal(object param);

        protected abstract Status ReadDataInternal(ref object param);
    }
}
