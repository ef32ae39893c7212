"""Stand-in for the station's devices, which these machines lack: the PLC and the four LL28 leak
testers, as Modbus TCP servers on port 502. The PLC is at 127.0.0.1, the testers at 127.0.0.2 to
127.0.0.5; tester N holds its own leak value, N + 0.25, as a float in holding registers 38-39, high
word first. Every register write is printed as one line.
Run with Debian's python3-pymodbus:  /usr/bin/python3 stubs/devices.py [IP ...]  (default: all five)
"""
import asyncio
import struct
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartAsyncTcpServer

HOSTS = ["127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5"]


class Registers(ModbusSequentialDataBlock):
    def __init__(self, host):
        super().__init__(0, [0] * 65536)
        self.host = host
        tester = HOSTS.index(host)
        if tester:
            self.values[38:40] = struct.unpack(">HH", struct.pack(">f", tester + 0.25))

    def setValues(self, address, values):
        super().setValues(address, values)
        print(f"{self.host} write {address} = {values}", flush=True)


async def main(hosts):
    await asyncio.gather(*(StartAsyncTcpServer(
        context=ModbusServerContext(slaves=ModbusSlaveContext(hr=Registers(host), zero_mode=True), single=True),
        address=(host, 502), allow_reuse_address=True) for host in hosts))


asyncio.run(main(sys.argv[1:] or HOSTS))
