/*
 * Connects the headset-jack reader to the common service interface. The constructor subscribes to
 * the AudioReader's four device events, and each handler forwards to the base class's state and
 * card-data callbacks, which the owner must assign before connect. Outgoing commands are handed to
 * the reader as hex text. A failed open reports Disconnected at once; any other state change comes
 * only through onStateChange.
 */
using System;

namespace FENLAFEN.Audio
{
    public class MTAudioService : MTBaseService
    {
        private AudioReader m_audioReader;

        public MTAudioService()
        {
            m_audioReader = new AudioReader();
            m_audioReader.DeviceEventStateChange += onStateChange;
            m_audioReader.DeviceEventDataStart += onDataStart;
            m_audioReader.DeviceEventDataChange += onDataChange;
            m_audioReader.DeviceEventDataError += onDataError;
        }

        public override void connect()
        {
            // Only a failed open sets state here; after a successful open, state changes arrive
            // through the reader's state event.
            if (!m_audioReader.openDevice())
            {
                setState(MTServiceState.Disconnected);
            }
        }

        public override void disconnect()
        {
            m_audioReader.closeDevice();
        }

        public override void sendData(byte[] data)
        {
            m_audioReader.sendCommandToDevice(MTParser.getHexString(data));
        }

        private void onStateChange(object sender, MTServiceState state)
        {
            setState(state);
        }

        private void onDataStart(object sender, EventArgs e)
        {
            // The start of a swipe is reported as None rather than Ready.
            m_cardDataStateHandler?.Invoke(MTCardDataState.None);
        }

        private void onDataChange(object sender, byte[] data)
        {
            m_cardDataHandler?.Invoke(data);
        }

        private void onDataError(object sender, MTCardDataError error)
        {
            // The error value is discarded; only the Error state is passed on.
            m_cardDataStateHandler?.Invoke(MTCardDataState.Error);
        }
    }
}
