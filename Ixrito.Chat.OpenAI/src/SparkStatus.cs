// Whether the Spark model server answered a probe is the chat's server state under the name
// Spark's controller reads it by.
global using SparkStatus = Ixrito.Chat.ChatServerState;
