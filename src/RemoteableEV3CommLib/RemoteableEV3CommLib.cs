namespace RemoteableEV3CommLib
{
    /// <summary>
    /// What the host calls first on the served "RemotableEV3CommLib" object: hands over the
    /// object that receives every reply.
    /// </summary>
    public interface IRemotableEV3CommLib
    {
        bool Init(IResponseFromComLib callback);
    }

    /// <summary>
    /// Requests from the host. Replies arrive later through IResponseFromComLib, as JSON text that
    /// carries the request's activityId where it has one.
    /// </summary>
    public interface IRequestToComLib
    {
        void RequestIsBluetoothEnabled(int activityId);
        void RequestIsBluetoothDisabled(int activityId);

        void StartScanningForEV3s();
        void RequestPotentialEV3s(int activityId);
        void StopScanningForEV3s();

        void RequestConnectToEV3(int activityId, string PBrickAddress);
        void RequestIsConnected(int activityId);

        void Disconnect();
        void SoftDisconnect();
        void RequestDisconnectFromEV3(int activityId, string PBrickAddress);

        void SendData(byte[] cmd);

        void StartFirmwareUpgrade(string firmwareURL, string firmwareVersion);
        void ContinueFirmwareUpgrade();
    }

    /// <summary>
    /// Implemented by the host; every argument is JSON text unless its name says otherwise.
    /// </summary>
    public interface IResponseFromComLib
    {
        void HandleResponseIsBluetoothEnabled(string paramsInJSONFormat);
        void HandleResponseIsBluetoothDisabled(string paramsInJSONFormat);
        void HandleResponsePotentialEV3s(string paramsInJSONFormat);

        void HandleResponseConnectToEV3(string paramsInJSONFormat);
        void HandleResponseIsConnected(string paramsInJSONFormat);
        void HandleResponseDisconnectFromEV3(string paramsInJSONFormat);
        void HandleDisconnectFromEV3(string brickMacAddress);

        void HandleBluetoothLegacyPairingStarted();
        void HandleBluetoothLegacyPairingDone(string paramsInJSONFormat);

        void HandleDataFromBrick(string dataByteArrayInJSONFormat);

        void HandleUsbConnectedToEV3(string paramsInJSONFormat);
        void HandleUsbDisconnectedFromEV3(string brickMacAddress);

        void HandleResponseFWUpgradeError(string paramsInJSONFormat);
        void HandleResponseFWUpgradeDownloadProgress(string paramsInJSONFormat);
    }
}
