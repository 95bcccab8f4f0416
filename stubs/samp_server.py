#!/usr/bin/env python3
"""STAND-IN for the SA-MP game server's UDP query port (a game's server is not rebuilt here).

Answers the query SampQueryService sends ('i': info) from
stubs/data/samp_server.json, read again on every query so a change shows up at the next poll.
Usage: python3 stubs/samp_server.py [--host 127.0.0.1] [--port 7777] [--data stubs/data/samp_server.json]
"""
import argparse, json, os, socket, struct

def s32(text):  # int32 length + UTF-8 text
    raw = text.encode("utf-8")
    return struct.pack("<I", len(raw)) + raw

def answer(packet, data):
    if len(packet) < 11 or packet[:4] != b"SAMP":
        return None
    head, op = packet[:11], chr(packet[10])
    players = data.get("players", [])
    if op == "i":
        return head + bytes([1 if data.get("password") else 0]) + struct.pack("<HH", len(players), data["max_players"]) \
            + s32(data["hostname"]) + s32(data["gamemode"]) + s32(data["language"])
    return None

def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=7777)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(__file__), "data", "samp_server.json"))
    args = ap.parse_args()
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((args.host, args.port))
    print(f"SA-MP query stand-in on {args.host}:{args.port}", flush=True)
    while True:
        packet, peer = sock.recvfrom(2048)
        try:
            with open(args.data, encoding="utf-8") as f:
                reply = answer(packet, json.load(f))
        except (OSError, ValueError, KeyError) as e:
            print("bad data:", e, flush=True)
            continue
        if reply:
            sock.sendto(reply, peer)

if __name__ == "__main__":
    main()
