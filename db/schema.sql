-- The tables and columns that src/Program.cs reads and updates.
CREATE TABLE IF NOT EXISTS trips (
    id INT PRIMARY KEY,
    car VARCHAR(20) NOT NULL,
    start_date DATE NOT NULL,
    start_time TIME NOT NULL,
    end_time TIME NOT NULL,
    status INT NOT NULL
);

CREATE TABLE IF NOT EXISTS trips_billing (
    trip INT NOT NULL,
    driver_name VARCHAR(100),
    driver_worker_id INT
);

CREATE TABLE IF NOT EXISTS assets (
    description VARCHAR(20) NOT NULL,
    gps_tracker_id VARCHAR(20)
);

CREATE TABLE IF NOT EXISTS drivers (
    name VARCHAR(100) NOT NULL,
    worker_id INT NOT NULL
);
