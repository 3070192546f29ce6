/*
 * Opens a TCP connection to a game server and sends ASCII text over it: a greeting right after
 * connecting, and later comma-separated position lines. IsConnected reflects only whether the last
 * ConnectToServer call succeeded, while SendMessageToServer checks the socket itself before each
 * write.
 */
using UnityEngine;
using System.Net.Sockets;
using System.Text;
using System;

public class GameClient : MonoBehaviour
{
    private TcpClient client;

    public bool IsConnected { get; private set; }

    public void ConnectToServer(string serverIP, int serverPort)
    {
        try
        {
            client = new TcpClient();
            // Connect blocks until it succeeds or throws; on a throw the catch leaves IsConnected
            // false.
            client.Connect(serverIP, serverPort);
            IsConnected = true;
            Debug.Log($"Connected to server at {serverIP}:{serverPort}");

            // Send handshake or initial data
            SendMessageToServer("Hello, server!");
        }
        catch (Exception e)
        {
            Debug.LogError($"Client connection error: {e.Message}");
            IsConnected = false;
        }
    }

    public void SendMessageToServer(string message)
    {
        try
        {
            if (client == null || !client.Connected)
            {
                Debug.LogError("Client is not connected to a server.");
                return;
            }

            NetworkStream stream = client.GetStream();
            // Encoding.ASCII turns any non-ASCII character into '?'.
            byte[] data = Encoding.ASCII.GetBytes(message);
            stream.Write(data, 0, data.Length);
            Debug.Log($"Sent message: {message}");
        }
        catch (Exception e)
        {
            Debug.LogError($"Error sending message: {e.Message}");
        }
    }

    public void SendPlayerPosition(Vector3 position)
    {
        // The format is "name,x,y,z", using this object's transform name and default float
        // formatting.
        string message = $"{transform.name},{position.x},{position.y},{position.z}";

        SendMessageToServer(message);
    }
}
