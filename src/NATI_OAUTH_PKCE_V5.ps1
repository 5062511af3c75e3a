# NATI_OAUTH_PKCE_V5.ps1: autorizacao OAuth com PKCE dos conectores.
