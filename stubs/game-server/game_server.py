#!/usr/bin/env python3
"""Stand-in for the game's server, for trying the meter on this machine.

It listens on 127.0.0.1, connects to itself (so the loopback capture sees one TCP connection, both
directions), and on the server side sends the heartbeat frames the meter's traffic probe waits for
(06 00 36, each in its own segment, within 3 s), then the frames of the given file: hex, one frame a
line, blank lines and lines starting with # skipped.

    python3 game_server.py frames.hex [--heartbeats 12] [--port 0] [--delay 0.2]

--heartbeats 0 sends the frames with no heartbeats: the meter must decode none of them.
"""
import argparse
import socket
import time

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("frames")
parser.add_argument("--heartbeats", type=int, default=12)
parser.add_argument("--port", type=int, default=0)
parser.add_argument("--delay", type=float, default=0.2, help="seconds between frames")
args = parser.parse_args()

frames = []
with open(args.frames) as f:
    for line in f:
        line = line.split("#", 1)[0].strip()
        if line:
            frames.append(bytes.fromhex(line))

listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(("127.0.0.1", args.port))
listener.listen(1)
client = socket.create_connection(listener.getsockname())
server, _ = listener.accept()
server.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
print("connection", client.getsockname(), "<-", server.getsockname())

def send(data):
    server.sendall(data)
    client.recv(65536)  # the game client reads what it is sent

for _ in range(args.heartbeats):
    send(bytes.fromhex("060036"))
    time.sleep(0.05)
for frame in frames:
    time.sleep(args.delay)
    send(frame)
    print("sent", frame.hex(" "))
time.sleep(0.5)
for s in (client, server, listener):
    s.close()
