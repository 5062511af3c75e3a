# NATI_CORE_CONTRACTS_V5.ps1: contratos centrais entre os componentes da NATI.
