"""Stand-in for the flask_cors package (not installed here; PyPI cannot be reached).

moto's S3 server (moto_server) imports ``flask_cors.CORS`` and calls ``CORS(app)``. The tests talk to the server
from the same machine and need no CORS headers, so ``CORS`` does nothing.
"""


def CORS(app=None, *args, **kwargs):  # noqa: N802 - name fixed by flask_cors
    return app
