# Stand-in for the real QGIS plugin, which is not part of this repository: QGIS loads it and it does nothing.


class ZallaNor:
    def __init__(self, iface):
        self.iface = iface

    def initGui(self):
        pass

    def unload(self):
        pass


def classFactory(iface):
    return ZallaNor(iface)
