/*
 * Hosts a TCP listener on a background thread. StartServer launches RunServer, which polls for
 * pending connections, stores each accepted TcpClient in a shared list guarded by clientLock and
 * hands it to its own HandleClient thread. HandleClient answers "PLAYERNAME" messages with an
 * acknowledgement until the peer closes, then removes and closes that client. StopServer clears
 * isRunning and calls Cleanup, which closes each client and stops the listener; RunServer's
 * finally also calls Cleanup when its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;


public class GameServer
{
    private TcpListener server;
    private Thread serverThread;
    /// <summary>
    /// Set by StartServer and cleared by StopServer. The accept loop runs while it is true, and
    /// StartServer returns early while it is true.
    /// </summary>
    private bool isRunning;

    private readonly List<TcpClient> clients = new List<TcpClient>();
    private readonly object clientLock = new object();

    // Where the server listens for clients; the example and the tests set it to 127.0.0.1
    public static IPAddress listenAddress = IPAddress.Any;

    /// <summary>
    /// The ip argument is only logged; the listener binds listenAddress and port.
    /// </summary>
    public void StartServer(string ip, int port)
    {
        if (isRunning)
        {
            Debug.Log($"Server already running on Host Public IP: {ip}");
            return;
        }

        isRunning = true;
        serverThread = new Thread(() => RunServer(port));
        serverThread.Start();
    }

    // Handle handshake with the client to retrieve player name
    private void HandleClient(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[1024];
            int bytesRead;
            string playerName = "";

            // Read returns 0 once the peer closes, which ends the loop. Each read of up to 1024
            // bytes is treated as one message.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                string data = Encoding.ASCII.GetString(buffer, 0, bytesRead);

                // If the player sends their name
                if (data.Contains("PLAYERNAME"))
                {
                    // Takes the text between the first and second ':'. With no ':' the index
                    // throws, and the catch logs it before the finally closes the client.
                    playerName = data.Split(':')[1];  // Get the name
                    Debug.Log($"Player name: {playerName}");

                    // Send back acknowledgment
                    byte[] ack = Encoding.ASCII.GetBytes("PlayerNameReceived");
                    stream.Write(ack, 0, ack.Length);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error handling client: {e.Message}");
        }
        finally
        {
            // Remove client from list on disconnect
            lock (clientLock)
            {
                if (clients.Contains(client))
                    clients.Remove(client);
            }

            client.Close();
            Debug.Log("Client disconnected.");
        }
    }

    private void RunServer(int port)
    {
        try
        {
            server = new TcpListener(listenAddress, port);
            server.Start();
            Debug.Log("Server started, waiting for clients...");
            // Server messages are appended to the shared chat text without a newline.
            GameManager.gameState.ChatText += "Server started, waiting for clients...";

            while (isRunning)
            {
                // Polling Pending with a 10 ms sleep keeps AcceptTcpClient from blocking, so the
                // loop rechecks isRunning each cycle.
                if (server.Pending())
                {
                    TcpClient client = server.AcceptTcpClient();
                    Debug.Log($"Client connected: {client.Client.RemoteEndPoint}");
                    GameManager.gameState.ChatText += $"Client connected: {client.Client.RemoteEndPoint}";

                    lock (clientLock)
                    {
                        clients.Add(client); // Add client to list
                    }

                    // One thread per client; the lambda captures this iteration's client.
                    Thread clientThread = new Thread(() => HandleClient(client));
                    clientThread.Start();
                }

                Thread.Sleep(10);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Server Error: {e.Message}");
        }
        finally
        {
            // Cleanup on server shutdown
            Cleanup();
        }
    }

    // Cleanup clients on server stop
    private void Cleanup()
    {
        lock (clientLock)
        {
            foreach (var client in clients)
            {
                client.Close();
            }
            clients.Clear();
        }

        server?.Stop();
        serverThread?.Abort();
        Debug.Log("Server cleanup complete.");
    }

    public void StopServer()
    {
        isRunning = false;
        Cleanup();
    }

    // Get the list of connected clients
    public List<TcpClient> GetClients()
    {
        return new List<TcpClient>(clients); // Return a copy to avoid threading issues
    }
}
