# NATI_CONNECTORS_READ_ONLY_V5.ps1: conectores da NATI em modo somente leitura.
