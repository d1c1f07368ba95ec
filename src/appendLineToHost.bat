echo 127.0.0.1 clientlocal.uploader.example>>"%SystemRoot%\System32\drivers\etc\hosts"
