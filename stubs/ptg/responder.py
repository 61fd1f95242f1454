# Stand-in for the card terminal, a device these machines lack: its real protocol is the
# terminal maker's and is not rebuilt. It reads each message up to its terminator (CR, LF, or
# CR LF) on standard input and answers with the message's bytes followed by CR; every byte
# received is appended to the log file named by its argument.
import os
import sys

log = open(sys.argv[1], "ab", buffering=0)
message = b""
after_cr = False
while True:
    byte = os.read(0, 1)
    if not byte:
        break
    log.write(byte)
    if byte == b"\n" and after_cr:
        after_cr = False
        continue
    after_cr = byte == b"\r"
    if byte in b"\r\n":
        os.write(1, message + b"\r")
        message = b""
    else:
        message += byte
