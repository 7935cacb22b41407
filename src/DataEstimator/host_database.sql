-- The host's SQLite database, as far as Global's updates need it (the shelf application owns the rest).
CREATE TABLE users (doublePageMode INTEGER, colorMode TEXT, lite_mode TEXT, mode_switching TEXT);
CREATE TABLE mybooks (book_id TEXT, current_page INTEGER);
