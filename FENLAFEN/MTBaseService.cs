/*
 * Common base for reader transports. Subclasses implement connect and sendData and report back
 * through the public Action fields, which the owner assigns beforehand. setState records the new
 * state before notifying, so the handler already sees m_state updated. By default the capability
 * queries report no EMV, no configurable output, an empty power value and all-false features.
 */
using System;

namespace FENLAFEN
{
    public abstract class MTBaseService
    {
        public String m_address;
        protected MTServiceState m_state = MTServiceState.Disconnected;

        public Action<MTServiceState> m_stateHandler;
        public Action<byte[]> m_commandDataHandler;
        public Action<byte[]> m_cardDataHandler;
        public Action<byte[]> m_deviceDataHandler;
        public Action<MTCardDataState> m_cardDataStateHandler;

        protected void setState(MTServiceState state)
        {
            m_state = state;
            m_stateHandler?.Invoke(state);
        }

        public abstract void connect();

        public virtual void disconnect()
        {
            setState(MTServiceState.Disconnected);
        }

        public abstract void sendData(byte[] data);

        public virtual bool isOutputChannelConfigurable()
        {
            return false;
        }

        public virtual bool isServiceEMV()
        {
            return false;
        }

        public virtual string getDevicePMValue()
        {
            return "";
        }

        public virtual MTDeviceFeatures getDeviceFeatures()
        {
            return new MTDeviceFeatures();
        }
    }
}
