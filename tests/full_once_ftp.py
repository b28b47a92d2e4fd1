# An FTP redirect on 127.0.0.1 (pyftpdlib) whose disk is full for the first upload: it refuses that STOR
# before the file is created, then takes the others. Arguments: PORT DIR; user ut3, password secret.
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    full = True

    def ftp_STOR(self, file, mode="w"):
        if Handler.full:
            Handler.full = False
            return self.respond("452 Insufficient storage space.")
        return FTPHandler.ftp_STOR(self, file, mode)


Handler.authorizer = DummyAuthorizer()
Handler.authorizer.add_user("ut3", "secret", sys.argv[2], perm="elradfmwMT")
FTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
