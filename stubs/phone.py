#!/usr/bin/env python3
"""Stand-in for the phone app (a device that is not here), to try the program on this machine.
wifi <brand> <seconds> <file>: waits for the PC's announcement on UDP port 17950, asks the announced
address and port for sound, writes the audio datagrams that reach port 17960 to <file> for <seconds>,
then asks it to stop. usb <port> <seconds> <file>: listens on 127.0.0.1:<port>, the end that
`adb forward` would take, and writes what arrives to <file> for <seconds>."""
import socket
import sys
import time


def collect(sock, seconds, path):
    got, end = 0, time.time() + seconds
    with open(path, "wb") as out:
        while time.time() < end:
            sock.settimeout(end - time.time())
            try:
                data = sock.recv(65536)
            except (socket.timeout, ValueError):
                break
            if not data:
                break
            out.write(data)
            got += len(data)
    return got


mode, arg, seconds, path = sys.argv[1], sys.argv[2], float(sys.argv[3]), sys.argv[4]
if mode == "wifi":
    listen = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    listen.bind(("", 17950))
    message = listen.recv(1024).decode()
    print(message)
    addresses, port = message.split(":", 1)[1].split("&")[0].rsplit("-", 1)
    server = (addresses.split(",")[0], int(port))
    audio = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    audio.bind(("", 17960))
    audio.sendto(("nolanqqbf&" + arg).encode(), server)
    got = collect(audio, seconds, path)
    audio.sendto(("norlelioStopPlay&" + arg).encode(), server)
else:
    listen = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listen.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listen.bind(("127.0.0.1", int(arg)))
    listen.listen(1)
    connection = listen.accept()[0]
    got = collect(connection, seconds, path)
print(got, "bytes")
