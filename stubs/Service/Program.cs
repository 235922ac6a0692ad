/*
 * Stand-in for the servers the program talks to and that cannot be had here: its own account and
 * key service, Soniox real-time recognition and TTS, Deepgram (Flux v2/speak, online speak, live
 * listen), the generic WebSocket recognizer and the client update server. Listens on
 * http://127.0.0.1:5088 unless --urls says otherwise. Start: dotnet run --project stubs/Service -- --urls http://127.0.0.1:5088
 */
using TaldeRen.Stubs;

await StubServer.Build(args).RunAsync();
